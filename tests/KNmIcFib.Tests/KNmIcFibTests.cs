/*
 * Each xUnit test gets a fresh instance, so the constructor opens a new test server on a free
 * loopback port and points a new KNmIcFib at it, and Dispose aborts that host. The tests reach the
 * server only through KNmIcFib. They compare the reply texts the server builds from the operation,
 * user, company and arguments, check how faults and disposal surface as COMException, and check
 * that a client whose server session was dropped logs in again and repeats the call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmIcFibServer;
using Xunit;

namespace KNmIcFib.Tests
{
    /* Cada prueba abre el servidor sustituto en un puerto local y lo usa solo por medio de KNmIcFib */
    public class KNmIcFibTests : IDisposable
    {
        /// <summary>
        /// The address is fixed for the instance, so ReiniciaServidor can reopen the host on the
        /// same port the client already points at.
        /// </summary>
        string g_valueA = "localhost:" + PuertoLibre();
        string g_valueB = "KNmIcFibWCF";
        ServiceHost host;
        /// <summary>
        /// The client lives for the whole test; ReiniciaServidor replaces only the host.
        /// </summary>
        KNmIcFibBD.KNmIcFib fib = new KNmIcFibBD.KNmIcFib();

        public KNmIcFibTests()
        {
            host = KNmIcFibWCF.Abrir(g_valueA, g_valueB);
            fib.Set_Appserver(g_valueA, g_valueB);
        }

        public void Dispose()
        {
            // Abort drops open sessions without waiting for them to close.
            host.Abort();
        }

        static int PuertoLibre()
        {
            // Port 0 lets the system choose a free port; stopping the listener releases it so the
            // host can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return puerto;
        }

        void Ingresa()
        {
            object pDataOUT;
            string pStError;
            // The server stores the user per session, so later replies in that session show
            // usuario=ana.
            Assert.Equal(0, fib.ProgramLogin(new object[] { "ana" }, out pDataOUT, out pStError));
        }

        void ReiniciaServidor()
        {
            // Aborting drops every session, so the new host has no login. A later call that still
            // answers with usuario=ana shows that the client logged in again on a new channel.
            host.Abort();
            host = KNmIcFibWCF.Abrir(g_valueA, g_valueB);
        }

        [Fact]
        public void ProgramLogin_RechazaUsuarioVacioYAceptaUsuario()
        {
            object pDataOUT;
            string pStError;
            // An empty user gives 1 and "Usuario no indicado", and the same client can still log
            // in afterwards.
            Assert.Equal(1, fib.ProgramLogin(new object[] { "" }, out pDataOUT, out pStError));
            Assert.Equal("Usuario no indicado", pStError);
            Assert.Equal(0, fib.ProgramLogin(new object[] { "ana" }, out pDataOUT, out pStError));
            Assert.Equal(new object[] { "ana" }, (object[])pDataOUT);
        }

        [Fact]
        public void Lectura_PorProveedores()
        {
            Ingresa();
            object OwnerData = "od";
            object Params = DBNull.Value;
            int RecsOut;
            // The reply is the operation name, " usuario=ana empresa=" followed by an empty
            // company (AsignaEmpresa was never called), then the arguments joined by "; " inside
            // parentheses, which are empty here.
            Assert.Equal("AS_GetProviderNames usuario=ana empresa= ()", fib.AS_GetProviderNames());
            Assert.Equal("AS_GetParams usuario=ana empresa= (dsp; od)", fib.AS_GetParams("dsp", ref OwnerData));
            // A null CommandText and DBNull Params both come out as empty fields: "dsp; 5; 0; ; ;
            // od".
            Assert.Equal("AS_GetRecords usuario=ana empresa= (dsp; 5; 0; ; ; od)", fib.AS_GetRecords("dsp", 5, out RecsOut, 0, null, ref Params, ref OwnerData));
            // The server always sets RecsOut to 1.
            Assert.Equal(1, RecsOut);
            Assert.Equal("AS_RowRequest usuario=ana empresa= (dsp; fila; 2; od)", fib.AS_RowRequest("dsp", "fila", 2, ref OwnerData));
            Assert.Equal("AS_DataRequest usuario=ana empresa= (dsp; )", fib.AS_DataRequest("dsp", DBNull.Value));
        }

        [Fact]
        public void Escritura_PorProveedores()
        {
            Ingresa();
            object OwnerData = "od";
            object Params = "p";
            int ErrorCount;
            // The server returns null; the client is expected to turn it into DBNull.Value.
            Assert.Equal(DBNull.Value, fib.AS_ApplyUpdates("dsp", "delta", 0, out ErrorCount, ref OwnerData));
            Assert.Equal(0, ErrorCount);
            // The reply arrives through OwnerData and contains the "od" that was sent in.
            fib.AS_Execute("dsp", "update", ref Params, ref OwnerData);
            Assert.Equal("AS_Execute usuario=ana empresa= (dsp; update; p; od)", OwnerData);
        }

        [Fact]
        public void LlamadasPropiasDelServidor()
        {
            Ingresa();
            object pDataOUT;
            string pStError;
            // The company set here appears as empresa=ACME in the later replies of this session.
            fib.AsignaEmpresa(new object[] { "ACME" });
            // DBNull.Value as input gives empty parentheses in the reply.
            Assert.Equal(0, fib.Generic(DBNull.Value, out pDataOUT));
            Assert.Equal("Generic usuario=ana empresa=ACME ()", ((object[])pDataOUT)[0]);
            // The server returns its own clock, so a one-minute window either side is accepted.
            Assert.InRange(fib.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            fib.BuscarPathProgramaArreglo(new object[] { "NM" }, "x", "U", "ana", out pDataOUT);
            Assert.Equal("BuscarPathProgramaArreglo usuario=ana empresa=ACME (NM; x; U; ana)", ((object[])pDataOUT)[0]);
            // The server returns the number of elements sent: here 2.
            Assert.Equal(2, fib.GenerarRMT(new object[] { "a", "b" }));
            fib.ActualizarSalidas("NM");
            Assert.Equal(0, fib.EjecutarSQL(new object[] { "select 1" }, out pDataOUT, out pStError));
            Assert.Equal("EjecutarSQL usuario=ana empresa=ACME (select 1)", ((object[])pDataOUT)[0]);
            Assert.Equal("", pStError);
        }

        [Fact]
        public void FallaDelServidor_LlegaComoCOMException()
        {
            // Without a login the server raises a FaultException; the client is expected to
            // rethrow it as a COMException with the fault text as Message.
            COMException ex = Assert.Throws<COMException>(() => fib.AS_GetProviderNames());
            Assert.Equal("No hay una sesión iniciada con ProgramLogin para AS_GetProviderNames", ex.Message);
        }

        [Fact]
        public void SesionPerdida_ReconectaIngresaYRepite()
        {
            Ingresa();
            object OwnerData = "od";
            object Params = "p";
            int RecsOut;
            object pDataOUT;
            string pStError;
            ReiniciaServidor();
            Assert.Equal("AS_GetRecords usuario=ana empresa= (dsp; 1; 0; c; p; od)", fib.AS_GetRecords("dsp", 1, out RecsOut, 0, "c", ref Params, ref OwnerData));
            // The second restart checks the same recovery for EjecutarSQL, a call with out
            // parameters. The company stays empty because it was never set.
            ReiniciaServidor();
            Assert.Equal(0, fib.EjecutarSQL(new object[] { "select 1" }, out pDataOUT, out pStError));
            Assert.Equal("EjecutarSQL usuario=ana empresa= (select 1)", ((object[])pDataOUT)[0]);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            Ingresa();
            fib.Dispose();
            COMException ex = Assert.Throws<COMException>(() => fib.AS_GetProviderNames());
            // The Message is expected to begin with the ObjectDisposedException type name.
            Assert.StartsWith("System.ObjectDisposedException", ex.Message);
        }
    }
}
