/*
 * Exposes a remote service to COM clients by forwarding each call to a sessionful WCF channel and
 * turning WCF errors into COMExceptions. Set_Appserver builds the channel from a server and port,
 * and ProgramLogin logs in on it. Both keep their inputs in fields, so InicializaServer can
 * rebuild the channel and replay the login after a dropped connection or timeout. The AS_ members
 * forward a provider-style data protocol and normalise DBNull and single values into the object
 * arrays the contract takes. Some operations reconnect and resend once; the others only report the
 * failure.
 */
namespace KNmPeaplBD
{
    using System;
    using System.Net.Security;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using KNmPeaplBD.ServiceReference;
    using System.Runtime.InteropServices;
    using KactusDiscovery;

    /// <summary>
    /// Registered for COM under this class GUID and ProgId with a dual class interface, so clients
    /// can create it by ProgId and call both the IKNmPeapl and the IAppServer members on it.
    /// </summary>
    [Guid("2EA56BCC-87D0-40C1-A7FB-0DB37EA36E33")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmPeaplBD.KNmPeapl")]
    [ComVisible(true)]
    public class KNmPeapl : IKNmPeapl, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended to the exception type name when a communication failure or timeout is reported;
        /// in Spanish, it tells the user that the inactivity time was exceeded and asks them to log
        /// in again. It is sent instead of the WCF message, so the original cause does not reach
        /// the caller.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Creates no channel: com stays null until Set_Appserver runs, and any forwarding call
        /// made before that fails inside its try block and comes back as a COMException.
        /// </summary>
        public KNmPeapl()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the last server and port and replays the last login input on
        /// it. The replayed login's output and error text go into g_data_out and g_Txterror, not
        /// into any caller's variables. A COMException thrown here escapes from the catch block
        /// that called it.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(g_server, g_port);
            // ProgramLogin returns 0 on a communication failure, so only a result of 1 raises
            // here. Any other result lets the caller go on with the new channel.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Retried once after a dropped connection. A timeout logs in again but is reported, not
        /// resent, since the server may already have applied the updates. A second failure inside
        /// the handler escapes as the raw WCF exception, not a COMException.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException derives from CommunicationException, so its catch has to come first;
            // otherwise a server-side fault would trigger a reconnect and a resend.
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is turned into DBNull.Value for the COM caller; the other AS_
                // methods return the service's result unchanged.
                return result == null ? DBNull.Value : result;
            }
            catch (FaultException faultException)
            {
                throw new COMException(faultException.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                InicializaServer(); object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData); return result == null ? DBNull.Value : result;
            }
            catch (TimeoutException timeoutEx)
            {
                // InicializaServer runs before the throw, so the next call goes out on a fresh,
                // logged-in channel; if that login fails, its exception replaces this one.
                InicializaServer(); throw new COMException(timeoutEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // The type's full name is followed directly by the message with no separator,
                // unlike the two-space form used from BuscarFechaServidor onward.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as "". A DBNull Params becomes "" so that the step below
            // wraps it like any other single value.
            if (CommandText == null) CommandText = "";

            if (Params is DBNull) Params = "";

            object[] objs;
            // The contract takes an object array. An array is passed through as it is; any other
            // value is wrapped in a one-element array, e.g. DBNull becomes [""] and a lone 5
            // becomes [5].
            if (Params is object[] && !(Params is DBNull))
                objs = (object[])Params;
            else
            {
                objs = new object[1];
                objs[0] = Params;
            }

            try
            {
                // objs goes by ref, but whatever the service puts back in it is not copied out;
                // after a successful call the caller always gets "" back in Params.
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objs, ref OwnerData);
                Params = "";
                return result;
            }
            catch (FaultException faultEx)
            {
                throw new COMException(faultEx.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                // A dropped connection reconnects and resends the same objs once, and the timeout
                // handler below does the same, unlike AS_ApplyUpdates, which only reports a
                // timeout. If the resend fails, the raw exception leaves the handler.
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objs, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException timeoutEx)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objs, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objs;
            // Unlike AS_GetRecords, a value that is not DBNull is not wrapped: Data is cast as an
            // object array and a null passes through as a null array. DBNull is sent as [""].
            if (!(Data is DBNull))
                objs = (object[])Data;
            else
            {
                objs = new object[1];
                objs[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, objs);
            }
            catch (FaultException faultEx)
            {
                throw new COMException(faultEx.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                // Reconnects and resends once; a timeout is only reported and the channel is left
                // as it is.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, objs);
            }
            catch (TimeoutException timeoutEx)
            {
                throw new COMException(timeoutEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException faultEx)
            {
                throw new COMException(faultEx.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                // Takes no input, so the resend on the new channel repeats the call exactly;
                // timeouts are reported without reconnecting.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException timeoutEx)
            {
                throw new COMException(timeoutEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException faultEx)
            {
                throw new COMException(faultEx.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                // One resend after reconnecting, with the same OwnerData reference; timeouts are
                // reported without reconnecting, as in AS_GetProviderNames.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException timeoutEx)
            {
                throw new COMException(timeoutEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is forwarded unchanged, with no DBNull or array handling.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException faultEx)
            {
                throw new COMException(faultEx.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException timeoutEx)
            {
                throw new COMException(timeoutEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException faultEx)
            {
                throw new COMException(faultEx.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                // A dropped connection is neither retried nor reconnected: the WCF message is
                // passed on without the type name. Timeouts below also leave the channel as it is.
                throw new COMException(serviceModelEx.Message);
            }
            catch (TimeoutException timeoutEx)
            {
                throw new COMException(timeoutEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #region IKNmPeapl Members
        /// <summary>
        /// Logs in on the current channel and copies the service's result, output array and error
        /// text back to the COM caller. The input is stored before the cast, so InicializaServer
        /// replays it even if this call fails. A dropped connection or timeout is not thrown: the
        /// method returns 0, sets p_data_out to the boxed integer 0 and puts the WCF message in
        /// p_txtError.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                // An input that is not an object array fails this cast and reaches the catch-all,
                // which reports only the cast's message, without the type name.
                object[] objs = (object[])p_data_in;
                object[] objsOut;
                int result = com.ProgramLogin(objs, out objsOut, out p_txtError);
                p_data_out = objsOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull is sent as [""]; any other input is cast to an object array outside the try. No
        /// failure is retried and the channel is not rebuilt; both a dropped connection and a
        /// timeout are reported with Message instead of the WCF text.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objs;
            if (pDataIN is DBNull)
            {
                objs = new object[1];
                objs[0] = "";
            }
            else
                objs = (object[])pDataIN;
            try
            {
                object[] objsOut;
                int result = com.Generic(objs, out objsOut);
                pDataOUT = objsOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        /// <summary>
        /// The service's date and time are returned with no conversion. Failures are not retried;
        /// communication failures and timeouts are reported as the type name, two spaces, then
        /// Message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a program code and gets nothing back. Errors are reported as in
        /// BuscarFechaServidor, with no reconnect.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The program list has to be an object array; the service's result array is handed
                // back as pDataOUT, and no failure is retried.
                object[] objs = (object[])pArrPrograma;
                object[] objsOut;
                com.BuscarPathProgramaArreglo(objs, pStParams, pStTipUsua, pStCodUsua, out objsOut);
                pDataOUT = objsOut;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The service's integer result is returned unchanged; the input has to be an
                // object array.
                object[] objs = (object[])pDataIN;
                return com.GenerarRMT(objs);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Sends the array with no reply value; a dropped connection is reported, not
                // retried, and the channel is not rebuilt.
                object[] objs = (object[])pDataIN;
                com.AsignaEmpresa(objs);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retried once after a dropped connection like AS_ApplyUpdates. A timeout logs in again but
        /// is reported, not resent, since the server may already have run the statement.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] objs = (object[])pDataIN;
                object[] objsOut;
                int result = com.EjecutarSQL(objs, out objsOut, out pStError);
                pDataOUT = objsOut;
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException serviceModelEx)
            {
                InicializaServer();
                // The objs from the try block is out of scope here, so the input is cast again and
                // the same statement is resent on the new channel.
                object[] objs = (object[])pDataIN;
                object[] objsOut;
                int result = com.EjecutarSQL(objs, out objsOut, out pStError);
                pDataOUT = objsOut;
                return result;
            }
            catch (TimeoutException timeoutEx)
            {
                InicializaServer();
                throw new COMException(timeoutEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Proxy channel for the session-required service contract; null until Set_Appserver runs,
        /// and replaced on every later call to Set_Appserver, including those made by
        /// InicializaServer.
        /// </summary>
        private KNmPeaplBD.ServiceReference.IKNmPeaplWCF com;

        /// <summary>
        /// Input of the last ProgramLogin call, kept so InicializaServer can replay it; null until
        /// ProgramLogin has run.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receive the output and error text of a replayed login; g_Txterror becomes the
        /// COMException text when the replay returns 1.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Endpoint last passed to Set_Appserver, which InicializaServer reuses to rebuild the
        /// channel.
        /// </summary>
        string g_server;
        string g_port;


        /// <summary>
        /// Replaces the channel, aborting the previous one so that its connection is released.
        /// </summary>
        public void Set_Appserver(string server, string port)
        {
            // No login happens here; InicializaServer follows this call with ProgramLogin on the
            // new channel.
            g_server = server;
            g_port = port;
            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<KNmPeaplBD.ServiceReference.IKNmPeaplWCF>(server, port).Channel;
        }


        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// A faulted channel is aborted instead of closed, because WCF's Close throws on a faulted
        /// channel.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
