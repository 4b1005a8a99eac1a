namespace KNmPeaplBD.ServiceReference
{
    using System;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmPeaplWCF", SessionMode = SessionMode.Required)]
    public interface IKNmPeaplWCF
    {
        #region Operations

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_ApplyUpdatesResponse"), ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_GetRecordsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_DataRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_GetParamsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_RowRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AS_Execute", ReplyAction = "http://kactus/IKNmPeaplWCF/AS_ExecuteResponse"), ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmPeaplWCF/ProgramLoginResponse"), ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/Generic", ReplyAction = "http://kactus/IKNmPeaplWCF/GenericResponse"), ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmPeaplWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmPeaplWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmPeaplWCF/BuscarPathProgramaArregloResponse"), ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmPeaplWCF/GenerarRMTResponse"), ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmPeaplWCF/AsignaEmpresaResponse"), ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmPeaplWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmPeaplWCF/EjecutarSQLResponse"), ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);

        #endregion
    }
}
