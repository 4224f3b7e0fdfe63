using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;
using KNmIcFibBD.ServiceReference;

namespace KNmIcFibBD
{
    /// <summary>
    /// COM-creatable wrapper over a WCF channel to the server. Every failure reaches the COM caller
    /// as a COMException, and some operations rebuild the session and retry once. AutoDual
    /// publishes this class's own member layout, so member order here is also part of the binary
    /// contract.
    /// </summary>
    [Guid("4C6CE8E0-8ADE-487F-B430-DA1EE90B3E0A")]
    [ComVisible(true)]
    [ProgId("KNmIcFibBD.KNmIcFib")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmIcFib : IAppServerFacade, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Null until Set_Appserver runs. A call made before that fails with a
        /// NullReferenceException, which the general catch turns into a COMException.
        /// </summary>
        IKNmIcFibWCF com;
        /// <summary>
        /// The last login input and connection values are kept here so InicializaServer can replay
        /// them after the session is lost.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;
        string g_valueA;
        string g_valueB;

        /// <summary>
        /// Sent to COM callers in place of the WCF message when the channel times out or loses the
        /// session. It is appended right after the exception type name, with no separator in some
        /// methods.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmIcFib()
        {
        }

        /// <summary>
        /// Rebuilds the channel and logs in again with the values kept by the last Set_Appserver
        /// and ProgramLogin calls. Only a return of 1 counts as a failed login; ProgramLogin
        /// returns 0 when the channel itself fails, so that case raises nothing and the caller's
        /// retry then runs on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            /*Inicializa las propiedades del servidor*/
            Set_Appserver(g_valueA, g_valueB);

            /*Invoca el programa Login*/
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                // g_Txterror holds the login error text returned by the server.
                throw new COMException(g_Txterror);
            }
        }

        #region IAppServerFacade Members
        public void Set_Appserver(string valueA, string valueB)
        {
            /*Almacena las propiedades para poder reiniciar el servidor*/
            g_valueA = valueA;
            g_valueB = valueB;
            // Each call creates a new channel and replaces com; only Dispose closes com.
            this.com = new ServiceWrapper<IKNmIcFibWCF>(valueA, valueB).Channel;
        }

        #endregion

        #region IAppServer Members

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object pDataOut;
            // FaultException derives from CommunicationException, so its catch must stay first or
            // server faults would trigger a reconnect instead of reaching the caller. The retry
            // sits inside a catch, which the sibling catches do not cover, so a second failure
            // escapes as the raw WCF exception rather than a COMException.
            try
            {
                pDataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result goes back as DBNull.Value, so the COM caller gets a Null variant
                // rather than an empty one.
                if (pDataOut == null)
                    return System.DBNull.Value;
                else
                    return pDataOut;
            }
            catch (FaultException ie)
            {
                /*Captura el error lanzado por el servidor*/
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                pDataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (pDataOut == null)
                    return System.DBNull.Value;
                else
                    return pDataOut;
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                pDataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (pDataOut == null)
                    return System.DBNull.Value;
                else
                    return pDataOut;
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Params is turned into an object[] before the call. DBNull becomes {""}, a single value
        /// such as 5 becomes {5}, and an array passes as is. A null CommandText is sent as "".
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object pDataOut;
            if (CommandText == null)
                CommandText = "";

            if ((Params is DBNull))
            {
                Params = "";
            }

            object[] pParams;
            if (!(Params is DBNull) && (Params is object[]))
                pParams = (object[])Params;
            else
            {
                pParams = new object[1];
                pParams[0] = Params;
            }

            try
            {
                pDataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                // Params is reset to "" after the call, so values the server writes back into
                // pParams never reach the COM caller.
                Params = "";
                return pDataOut;
            }
            catch (FaultException ie)
            {
                /*Captura el error lanzado por el servidor*/
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                pDataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = "";
                return pDataOut;
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                pDataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParams, ref OwnerData);
                Params = "";
                return pDataOut;
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Any Data other than DBNull must be an object[]. The cast runs before the try, so another
        /// type surfaces as InvalidCastException, not COMException. DBNull is sent as {""}.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pData;
            if (!(Data is DBNull))
                pData = (object[])Data;
            else
            {
                pData = new object[1];
                pData[0] = "";
            }

            try
            {
                // Only a lost session is retried; a timeout is reported straight away with the
                // inactivity text. AS_GetProviderNames, AS_GetParams and AS_RowRequest follow the
                // same rule.
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (FaultException ie)
            {
                /*Captura el error lanzado por el servidor*/
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ie)
            {
                /*Captura el error lanzado por el servidor*/
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ie)
            {
                /*Captura el error lanzado por el servidor*/
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ie)
            {
                /*Captura el error lanzado por el servidor*/
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ methods, a lost session is not reconnected here; the WCF message
        /// goes to the caller as is.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                 com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);             
            }
            catch (FaultException ie)
            {
                 throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 * puede dar por una inactividad o porque el servidor fue reiniciado */
                throw new COMException(ce.Message);
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                /*Captura cualquier otro error no manejado*/
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IKNmIcFibWCF Members

        /// <summary>
        /// g_data_in is stored before the cast and the call, so a later InicializaServer replays
        /// this input even if this login fails. The cast is inside the try, so a non-array input
        /// ends in the general catch as a COMException.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] pDataIn = (object[])p_data_in;
                object[] pDataOut;
                int returno = com.ProgramLogin(pDataIn, out pDataOut, out p_txtError);
                p_data_out = pDataOut;
                return returno;
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                // A lost session or timeout does not throw here. The method returns 0, with
                // p_data_out set to a boxed 0 and the WCF message in p_txtError.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as {""}; anything else must be an object[], and that cast runs
        /// before the try. There is no reconnection: a lost session and a timeout both report the
        /// inactivity text.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataIn;

            if (pDataIN is DBNull)
            {
                pDataIn = new object[1];
                pDataIn[0] = "";
            }
            else
                pDataIn = (object[])pDataIN;
            try
            {
                object[] pDataOut;
                int returno = com.Generic(pDataIn, out pDataOut);
                pDataOUT = pDataOut;
                return returno;
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                // Result is the full type name followed directly by Message, e.g.
                // "System.ServiceModel.CommunicationException" then the inactivity text with no
                // space between.
                throw new COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// From here through AsignaEmpresa no method reconnects. Messages are built as the
        /// exception type name, two spaces, then the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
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
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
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
                object[] pProg = (object[])pArrPrograma;
                object[] pDataOut;
                com.BuscarPathProgramaArreglo(pProg, pStParams, pStTipUsua, pStCodUsua, out pDataOut);
                pDataOUT = pDataOut;
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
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
                object[] pObjs = (object[])pDataIN;

                return com.GenerarRMT(pObjs);
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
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
                object[] pObjs = (object[])pDataIN;

                com.AsignaEmpresa(pObjs);
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Retried once after a lost session or a timeout, like AS_ApplyUpdates. pDataIN is cast
        /// again inside each catch because the try block's locals are out of scope there.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pObject = (object[])pDataIN;
                object[] pDataOut;
                int returno = com.EjecutarSQL(pObject, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return returno;
            }
            catch (FaultException ie)
            {
                throw new COMException(ie.Message);
            }
            catch (CommunicationException ce)
            {
                /*Cuando el WCF en el Cliente ha perdido la sesión con el servidor lo cual se 
                 puede dar por una inactividad o porque el servidor fue reiniciado*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                object[] pObject = (object[])pDataIN;
                object[] pDataOut;
                int returno = com.EjecutarSQL(pObject, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return returno;
            }
            catch (TimeoutException te)
            {
                /*Cuando el WCF no completo la operación en el tiempo especificado, 
                 asumo que después del reinicio seguía inactivo para el caso*/

                /*Reinicializa el servidor*/
                InicializaServer();

                /*Invoca nuevamente el método después de inicializar el servidor*/
                object[] pObject = (object[])pDataIN;
                object[] pDataOut;
                int returno = com.EjecutarSQL(pObject, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return returno;
            }
            catch (Exception ex)
            {
                throw new COMException (ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #endregion

        #region IDisposable Members
        void OnChannelFaulted(object sender, System.EventArgs e)
        {
        }

        public void Dispose()
        {
            // com stays null if Set_Appserver was never called, so there is no channel to close.
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    // El canal no puede cerrarse de forma correcta, se debe completar
                    // mediante una llamada a Abort.
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    // Puede cerrarse de forma correcta el canal.
                    ((IClientChannel)com).Close();
                }
            }
        }
        #endregion
    }
}
