// Drives every member of KNmPeapl as a COM caller would, against a running server:
// mono KNmPeaplBD.Example.exe [server] [port] [user] [password]
namespace KNmPeaplBD.Example
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;

    static class Program
    {
        /// <summary>
        /// Steps run in a fixed order and lean on earlier ones: the address comes first, a session
        /// from ProgramLogin before the rest, EMPLEADOS before the AS_* steps, the PROGRAMAS row
        /// before its path is looked up, and AsignaEmpresa before ActualizarSalidas.
        /// </summary>
        static void Main(string[] args)
        {
            // Each argument given replaces one default, in the order server, port, user, password.
            string server = args.Length > 0 ? args[0] : "localhost";
            string port = args.Length > 1 ? args[1] : "8090";
            string user = args.Length > 2 ? args[2] : "demo";
            string password = args.Length > 3 ? args[3] : "demo";
            KNmPeapl peapl = new KNmPeapl();
            // owner starts as null because the AS_* calls take it by ref.
            object data, owner = null, parameters;
            string error;
            int count;

            Step("Set_Appserver", () => { peapl.Set_Appserver(server, port); return server + ":" + port; });
            // Run before the real login to print the message for an empty user; the result is 1.
            Step("ProgramLogin (empty user)", () => peapl.ProgramLogin(new object[] { "", password }, out data, out error) + " " + error);
            Step("ProgramLogin", () => peapl.ProgramLogin(new object[] { user, password }, out data, out error) + " " + Show(data));
            Step("AsignaEmpresa", () => { peapl.AsignaEmpresa(new object[] { "01" }); return "01"; });
            Step("EjecutarSQL (CREATE TABLE)", () => peapl.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS EMPLEADOS (ID INTEGER PRIMARY KEY, NOMBRE TEXT)" }, out data, out error) + " " + error);
            Step("AS_ApplyUpdates", () =>
            {
                object result = peapl.AS_ApplyUpdates("EMPLEADOS", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out count, ref owner);
                return "ErrorCount " + count + ", result " + Show(result);
            });
            Step("AS_GetProviderNames", () => Show(peapl.AS_GetProviderNames()));
            Step("AS_GetParams", () => Show(peapl.AS_GetParams("EMPLEADOS", ref owner)));
            Step("AS_GetRecords (all)", () =>
            {
                // DBNull with an empty CommandText reads the whole table, and Count -1 sets no row
                // limit.
                parameters = DBNull.Value;
                return Show(peapl.AS_GetRecords("EMPLEADOS", -1, out count, 0, "", ref parameters, ref owner)) + ", RecsOut " + count;
            });
            Step("AS_GetRecords (ID = 2)", () =>
            {
                // One value may stand alone instead of in an array; it binds to @p1.
                parameters = 2;
                return Show(peapl.AS_GetRecords("EMPLEADOS", -1, out count, 0, "SELECT * FROM EMPLEADOS WHERE ID = @p1", ref parameters, ref owner)) + ", RecsOut " + count;
            });
            Step("AS_RowRequest", () => Show(peapl.AS_RowRequest("EMPLEADOS", 1, 0, ref owner)));
            // Data must be an array or DBNull; per the tests, a plain value throws
            // InvalidCastException, which Step does not catch.
            Step("AS_DataRequest", () => Show(peapl.AS_DataRequest("EMPLEADOS", new object[] { 1, 2 })));
            Step("AS_Execute (UPDATE)", () =>
            {
                // Values bind by position: the name to @p1, the ID to @p2.
                parameters = new object[] { "Ana María", 1 };
                peapl.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET NOMBRE = @p1 WHERE ID = @p2", ref parameters, ref owner);
                return "done";
            });
            // The statement comes first and the rest bind as @p1, @p2, …
            Step("EjecutarSQL (SELECT)", () => peapl.EjecutarSQL(new object[] { "SELECT * FROM EMPLEADOS WHERE ID = @p1", 1 }, out data, out error) + " " + Show(data));
            // A bad statement does not throw: the result is 1 and error holds the server's
            // message.
            Step("EjecutarSQL (wrong statement)", () => peapl.EjecutarSQL(new object[] { "SELEC * FROM EMPLEADOS" }, out data, out error) + " " + error);
            Step("Generic (INSERT)", () => peapl.Generic(new object[] { "INSERT OR REPLACE INTO PROGRAMAS VALUES (@p1, @p2)", "NOMINA", "/programas/nomina" }, out data) + " " + Show(data));
            Step("BuscarPathProgramaArreglo", () =>
            {
                // NOMINA has the path inserted by the step before; NINGUNO has no row and yields
                // an empty string.
                peapl.BuscarPathProgramaArreglo(new object[] { "NOMINA", "NINGUNO" }, "", "U", user, out data);
                return Show(data);
            });
            Step("ActualizarSalidas", () => { peapl.ActualizarSalidas("NOMINA"); return "NOMINA"; });
            Step("EjecutarSQL (SALIDAS)", () => peapl.EjecutarSQL(new object[] { "SELECT * FROM SALIDAS WHERE PROGRAMA = @p1", "NOMINA" }, out data, out error) + " " + Show(data));
            // Each call is expected to give an id one above the last, so the two steps print
            // consecutive numbers.
            Step("GenerarRMT", () => peapl.GenerarRMT(new object[] { "RMT", user, 1 }).ToString());
            Step("GenerarRMT", () => peapl.GenerarRMT(new object[] { "RMT", user, 2 }).ToString());
            Step("BuscarFechaServidor", () => peapl.BuscarFechaServidor().ToString("yyyy-MM-dd HH:mm:ss"));
            Step("Dispose", () => { peapl.Dispose(); return "done"; });
        }

        /// <summary>
        /// Only COMException, the form server faults take here, is caught, so a failed step prints
        /// and the next one runs; any other exception ends the program.
        /// </summary>
        static void Step(string name, Func<string> call)
        {
            try
            {
                Console.WriteLine(name + ": " + call());
            }
            catch (COMException e)
            {
                Console.WriteLine(name + ": COMException " + e.Message);
            }
        }

        /// <summary>
        /// Prints a value, and the rows and values inside an array one by one.
        /// </summary>
        static string Show(object value)
        {
            // Two rows print as { { 1, Ana }, { 2, Luis } }, and DBNull is named because its
            // ToString is empty.
            object[] values = value as object[];
            if (values != null)
                return "{ " + string.Join(", ", values.Select(Show)) + " }";
            return value == null ? "null" : value is DBNull ? "DBNull" : value.ToString();
        }
    }
}
