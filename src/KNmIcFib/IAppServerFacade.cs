/*
 * Declares the COM-visible contract that KNmIcFib implements by forwarding each call over a WCF
 * channel; Set_Appserver creates that channel, so it must be called before any other member.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmIcFibBD
{
    [ComVisible(true)]
    [Guid("FE97C83A-8F71-441D-A858-A24FEB1AD53E")]
    public interface IAppServerFacade
    {
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// When KNmIcFib reconnects after a lost session, a return of 1 from this call is turned
        /// into a COMException carrying p_txtError.
        /// </summary>
        int ProgramLogin(Object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
