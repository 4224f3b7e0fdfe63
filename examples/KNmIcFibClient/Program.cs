/* Ejemplo que hace la parte del cliente Kactus: usa KNmIcFib como lo hace el cliente por COM.
   Uso: KNmIcFibClient <host:puerto> <servicio> <usuario> [empresa] */
using System;
using KNmIcFibBD;

namespace KNmIcFibClient
{
    class Program
    {
        static int Main(string[] args)
        {
            // Set_Appserver must run before any other call. args[0] is host:port and args[1] is
            // the service name, which together form the net.tcp address the server listens on.
            KNmIcFib fib = new KNmIcFib();
            fib.Set_Appserver(args[0], args[1]);

            object pDataOUT;
            string pStError;
            // ProgramLogin returns 1 on rejection, with the reason in pStError. It has to come
            // first: the test server faults every other call made before a login in the session.
            if (fib.ProgramLogin(new object[] { args[2] }, out pDataOUT, out pStError) == 1)
            {
                Console.WriteLine("ProgramLogin rechazado: " + pStError);
                return 1;
            }
            // On success pDataOUT holds an object array; with the test server it carries the user
            // name that was sent.
            Console.WriteLine("ProgramLogin: " + string.Join(",", (object[])pDataOUT));
            // Without a fourth argument an empty company is sent.
            fib.AsignaEmpresa(new object[] { args.Length > 3 ? args[3] : "" });

            object OwnerData = "datos";
            // Params and OwnerData go by ref and may come back changed. The test server prints
            // DBNull.Value as an empty field.
            object Params = DBNull.Value;
            int RecsOut, ErrorCount;
            Console.WriteLine("AS_GetProviderNames: " + fib.AS_GetProviderNames());
            Console.WriteLine("AS_GetParams: " + fib.AS_GetParams("dspEmpleados", ref OwnerData));
            Console.WriteLine("AS_GetRecords: " + fib.AS_GetRecords("dspEmpleados", -1, out RecsOut, 0, "select * from empleados", ref Params, ref OwnerData));
            Console.WriteLine("AS_RowRequest: " + fib.AS_RowRequest("dspEmpleados", "fila", 1, ref OwnerData));
            Console.WriteLine("AS_DataRequest: " + fib.AS_DataRequest("dspEmpleados", new object[] { "dato" }));
            object pResultado = fib.AS_ApplyUpdates("dspEmpleados", "delta", 0, out ErrorCount, ref OwnerData);
            // The tests expect AS_ApplyUpdates to give DBNull.Value when the server returns null,
            // so that case is printed by name.
            Console.WriteLine("AS_ApplyUpdates: " + (pResultado is DBNull ? "DBNull" : pResultado) + ", errores " + ErrorCount);
            // AS_Execute returns nothing; its reply comes back in OwnerData, which is why
            // OwnerData is printed next.
            fib.AS_Execute("dspEmpleados", "update empleados", ref Params, ref OwnerData);
            Console.WriteLine("AS_Execute: " + OwnerData);
            // Results given through pDataOUT are object arrays whose first element carries the
            // reply text.
            fib.Generic(new object[] { "generico" }, out pDataOUT);
            Console.WriteLine("Generic: " + ((object[])pDataOUT)[0]);
            Console.WriteLine("BuscarFechaServidor: " + fib.BuscarFechaServidor());
            fib.BuscarPathProgramaArreglo(new object[] { "NMPROG" }, "", "U", args[2], out pDataOUT);
            Console.WriteLine("BuscarPathProgramaArreglo: " + ((object[])pDataOUT)[0]);
            Console.WriteLine("GenerarRMT: " + fib.GenerarRMT(new object[] { "a", "b" }));
            fib.ActualizarSalidas("NMPROG");
            Console.WriteLine("ActualizarSalidas: enviado");
            fib.EjecutarSQL(new object[] { "select 1" }, out pDataOUT, out pStError);
            Console.WriteLine("EjecutarSQL: " + ((object[])pDataOUT)[0]);
            // After Dispose, the tests expect further calls to fail with a COMException.
            fib.Dispose();
            return 0;
        }
    }
}
