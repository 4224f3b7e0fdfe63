/* Sustituto del servidor de aplicaciones Kactus: no es el servidor. Atiende el contrato
   IKNmIcFibWCF por net.tcp, una sesión por cliente, y responde con textos armados con lo
   que recibe, sin base de datos ni persistencia. */
using System;
using System.ServiceModel;
using System.Threading;
using KNmIcFibBD.ServiceReference;

namespace KNmIcFibServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmIcFibWCF : IKNmIcFibWCF
    {
        string g_usuario;
        string g_empresa;

        /* Abre el servicio en net.tcp://{valueA}/{valueB}, como lo busca Set_Appserver */
        public static ServiceHost Abrir(string valueA, string valueB)
        {
            ServiceHost host = new ServiceHost(typeof(KNmIcFibWCF));
            host.AddServiceEndpoint(typeof(IKNmIcFibWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://" + valueA + "/" + valueB);
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            string valueA = args.Length > 0 ? args[0] : "localhost:9000";
            string valueB = args.Length > 1 ? args[1] : "KNmIcFibWCF";
            Abrir(valueA, valueB);
            Console.WriteLine("Servidor sustituto escuchando en net.tcp://" + valueA + "/" + valueB);
            Thread.Sleep(Timeout.Infinite);
        }

        /* Exige un ingreso en la sesión y arma la respuesta con la operación y lo recibido */
        string Respuesta(string pStOperacion, params object[] pArgs)
        {
            if (g_usuario == null)
                throw new FaultException("No hay una sesión iniciada con ProgramLogin para " + pStOperacion);
            string[] pTextos = new string[pArgs.Length];
            for (int i = 0; i < pArgs.Length; i++)
                pTextos[i] = pArgs[i] is object[] ? string.Join(",", (object[])pArgs[i]) : Convert.ToString(pArgs[i]);
            return pStOperacion + " usuario=" + g_usuario + " empresa=" + g_empresa + " (" + string.Join("; ", pTextos) + ")";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Respuesta("AS_ApplyUpdates");
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RecsOut = 1;
            return Respuesta("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Respuesta("AS_DataRequest", ProviderName, Data);
        }

        public object AS_GetProviderNames()
        {
            return Respuesta("AS_GetProviderNames");
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Respuesta("AS_GetParams", ProviderName, OwnerData);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Respuesta("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            OwnerData = Respuesta("AS_Execute", ProviderName, CommandText, Params, OwnerData);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            string pStUsuario = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (pStUsuario == "")
            {
                pStError = "Usuario no indicado";
                return 1;
            }
            g_usuario = pStUsuario;
            pDataOUT = new object[] { pStUsuario };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { Respuesta("Generic", (object)pDataIN) };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Respuesta("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Respuesta("ActualizarSalidas");
            Console.WriteLine("ActualizarSalidas: " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = new object[] { Respuesta("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua) };
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Respuesta("GenerarRMT");
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Respuesta("AsignaEmpresa");
            g_empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[] { Respuesta("EjecutarSQL", (object)pDataIN) };
            pStError = "";
            return 0;
        }
    }
}
