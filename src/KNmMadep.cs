/*
 * Exposes a COM object that forwards each interface call to a WCF service over one session
 * channel. It converts COM variants into the object[] shapes the contract expects and turns
 * failures into COMException. Set_Appserver must run first to create the channel, and ProgramLogin
 * should follow, because it stores the login data that InicializaServer replays. On a dropped
 * connection several methods rebuild the channel, log in again with that stored data and repeat
 * the call once. The others report either the inactivity notice or the exception's type and
 * message. Dispose releases whichever channel is current.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using KactusDiscovery;


namespace KNmMadepBD
{
    /// <summary>
    /// This fixed CLSID and the ProgId are how COM clients create the object. AutoDual also
    /// publishes a class interface whose layout follows the public members, so adding or reordering
    /// them changes what early-bound clients see.
    /// </summary>
    [Guid("7D6501BE-C1A6-4C90-8E0A-E01BF14C5B41")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmMadepBD.KNmMadep")]
    public class KNmMadep : IKNmMadep, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Proxy for every remote call. It is null until Set_Appserver runs and is replaced on each
        /// reconnect, so no caller should keep its own reference to it.
        /// </summary>
        private ServiceReference.IAppServerService com; //ReferenciaServicio

        /// <summary>
        /// Login input kept from the latest ProgramLogin call so InicializaServer can log in again
        /// with it after rebuilding the channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of the repeated login; g_Txterror becomes the COMException text when
        /// that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Inactivity notice appended to the exception type name when a call times out or, in some
        /// methods, loses its connection.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Server and port of the current channel, kept so a reconnect targets the same place.
        /// </summary>
        private string g_Servidor;
        private string g_Puerto;

        #region Constructor

        /// <summary>
        /// COM activation needs a public parameterless constructor, so no channel exists until
        /// Set_Appserver is called.
        /// </summary>
        public KNmMadep()
        {
        }

        /// <summary>
        /// Rebuilds the channel to the stored server and port, then logs in with the stored data.
        /// ProgramLogin returns 0 on a transport error or timeout, and only a return of 1 counts as
        /// failure here, so the caller's retry still goes ahead. Because callers run this inside a
        /// catch block, anything it throws passes by their remaining handlers unwrapped.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_Servidor, g_Puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }
        #endregion

        #region IKNmMadep Members

        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_Servidor = pStServidor;
            g_Puerto = pStPuerto;
            // The previous channel is aborted, as it may be faulted. The values are stored first
            // so that a later reconnect can use the same target.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // From here on every member uses this new proxy instance.
            com = new ServiceWrapper<ServiceReference.IAppServerService>(pStServidor, pStPuerto).Channel;
        }

        #endregion

        #region Avoid Faulted State

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion

        #region Midas.IAppServer Members
        
        /// <summary>
        /// Forwards a Midas delta. A null result is returned as DBNull.Value, so the COM caller
        /// gets a database null instead of an empty variant.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // A dropped connection leads to one reconnect and one retry, a timeout to a reconnect
            // only. An exception from the retry is not caught here, so it reaches the COM caller
            // unwrapped.
            try
            {
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so it must be caught first.
                // A fault sent by the service is reported with its own message and never starts a
                // reconnect.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The retried call reuses the same ProviderName, Delta and OwnerData, now on the
                // new channel.
                InicializaServer();
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (TimeoutException ex)
            {
                // The updates may have been applied before the reply was lost, so they are not
                // sent again.
                InicializaServer();
                // The text is the type name followed directly by the notice, for example
                // System.TimeoutException and then the inactivity sentence.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other error, including a call made before Set_Appserver, is reported with
                // its type name and message joined without a separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes COM input before the call. A null command becomes empty text and DBNull
        /// params become an empty string. Any value not already an array is wrapped in a
        /// one-element array: Params 7 becomes {7}, and DBNull becomes {""}. Unlike
        /// AS_ApplyUpdates, this method reconnects and retries once on a timeout as well as on a
        /// dropped connection.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] vParams;
            if (Params is object[])
            {
                vParams = (object[])Params;
            }
            else
                vParams = new object[1] { Params };
            try
            {
                object AS_GetRecordsRet = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vParams, ref OwnerData);
                // Params is reset to empty text after a successful call; whatever the service
                // returns in vParams is not passed back to the caller.
                Params = "";
                return AS_GetRecordsRet;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object AS_GetRecordsRet = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vParams, ref OwnerData);
                Params = "";
                return AS_GetRecordsRet;
            }
            catch (TimeoutException)
            {
                // A timeout rebuilds the channel and repeats the call once; an exception from this
                // retry reaches the caller unwrapped.
                InicializaServer();
                object AS_GetRecordsRet = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vParams, ref OwnerData);
                Params = "";
                return AS_GetRecordsRet;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object array, and DBNull becomes {""}. The cast runs before
        /// the try, so any other input raises InvalidCastException without the COMException
        /// wrapping.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] vData;
            if (!(Data is DBNull))
                vData = (object[])Data;
            else
                vData = new object[1] { "" };
            try
            {
                return com.AS_DataRequest(ProviderName, vData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, vData);
            }
            catch (TimeoutException ex)
            {
                // No reconnect happens on a timeout; the caller only gets the notice.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same handling as AS_DataRequest: one reconnect and retry on a dropped
        /// connection, and the notice on a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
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
        /// OwnerData is a ref parameter, so the value the service sends back replaces the caller's,
        /// on the retry as well.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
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
        /// The Row variant is passed through unchanged; errors are handled as in AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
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
        /// This method never reconnects. A dropped connection is reported with its own message and
        /// a timeout with the notice.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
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

        #endregion

        #region Logeo

        /// <summary>
        /// The input is stored before the call, so a later reconnect replays it even if this login
        /// fails. A dropped connection or timeout does not throw: it returns 0, puts the error text
        /// in p_txtError and a boxed 0 in p_data_out. Other failures, including an input that is
        /// not an object array, become a COMException carrying only the message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] varout;
                int varret = com.ProgramLogin((object[])p_data_in, out varout, out p_txtError);
                p_data_out = varout;
                return varret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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
        #endregion

        #region Reflexion

        /// <summary>
        /// DBNull input becomes {""}, and other input is cast outside the try. This method never
        /// reconnects, and both transport failures and timeouts report the notice.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] vData;
            vData = pDataIN is DBNull ? new object[1] { "" } : (object[])pDataIN;
            try
            {
                object[] varout;
                int varret = com.Generic(vData, out varout);
                pDataOUT = varout;
                return varret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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

        #endregion

        #region Methodos
        /// <summary>
        /// Returns the server's date and time. Like every method after it, it never reconnects, and
        /// its messages join the type name and text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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
        /// pArrPrograma must be an object array; the array the service returns is handed to the COM
        /// caller as a plain object.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] varout;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out varout);
                pDataOUT = varout;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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
        /// The cast sits inside the try, so a wrong input type becomes a COMException whose text
        /// starts with System.InvalidCastException.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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
        /// Handled like GenerarRMT; the operation returns nothing to the caller.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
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
        /// A dropped connection leads to one reconnect and one retry. A timeout leads to a reconnect
        /// only, because the statement may already have run on the server.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] varout;

                int varret = com.EjecutarSQL((object[])pDataIN, out varout, out pStError);

                pDataOUT = varout;
                return varret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // pDataIN is sent again unchanged over the newly logged-in channel, and pStError
                // and pDataOUT are taken from this second call.
                InicializaServer();
                object[] varout;

                int varret = com.EjecutarSQL((object[])pDataIN, out varout, out pStError);

                pDataOUT = varout;
                return varret;
            }
            catch (TimeoutException ex)
            {
                // The statement may have run before the reply was lost, so it is not sent again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                // A wrong input type for the cast above ends here too, named by its exception
                // type.
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }




        /// <summary>
        /// A faulted WCF channel throws when Close is called on it, so it is aborted instead. Only
        /// the current channel is released here; Set_Appserver aborts the ones it replaces.
        /// </summary>
        public void Dispose()
        {
            // Nothing is released if Set_Appserver never ran.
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
        #endregion



    }

}
