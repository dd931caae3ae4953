/*
 * Declares the COM contract the client component implements: one call sets the server and port,
 * then login, a generic call and several business operations follow. Arguments are plain object
 * values so COM callers can pass variant arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

using Midas;

namespace KNmMadepBD
{
    /// <summary>
    /// This fixed GUID is the interface identifier COM clients bind to, so changing it or
    /// reordering members breaks compiled callers.
    /// </summary>
    [Guid("F4F71608-B3F9-43AB-ADB0-0311A7363AE4")]
    [ComVisible(true)]
    public interface IKNmMadep
    {
        #region Methodos WCF
        /// <summary>
        /// Must run before any other member, because it creates the channel and stores the target
        /// reused on reconnects.
        /// </summary>
        void Set_Appserver(string pStServidor, string pStPuerto);

        #endregion

        #region Login
        /// <summary>
        /// Logeo del programa (Seguridad)
        /// </summary>
        /// <param name="p_data_in"></param>
        /// <param name="p_data_out"></param>
        /// <param name="p_txtError"></param>
        /// <returns></returns>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        #endregion  

        #region Reflexion
        /// <summary>
        /// Ejecuta un metodo por reflexion
        /// </summary>
        /// <param name="pDataIN"></param>
        /// <param name="pDataOUT"></param>
        /// <returns></returns>
        int Generic(object pDataIN, out object pDataOUT);
        #endregion

        #region Métodos

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);
        
        void AsignaEmpresa(object pDataIN);
        
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        #endregion


    }
}
