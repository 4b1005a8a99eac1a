/*
 * Declares the COM interface, under a fixed GUID, through which COM clients set the server
 * endpoint, log in and call the server's date, program path, company, RMT, generic and SQL
 * operations, with arrays passed boxed as object.
 */
namespace KNmPeaplBD
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("79AD69AF-D787-4CDB-A3B2-349805785577")]
    [ComVisible(true)]
    public interface IKNmPeapl
    {
        void Set_Appserver(string server, string port);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
