/*
 * Checks one member of KNmPeapl per fact, each on an object from server.Connect except the login
 * fact, which sets the address itself. Facts share one server, so each uses its own table name or
 * program code and does not meet another fact's rows. Sql and CreateTable reach the data through
 * EjecutarSQL, so setup and read-back do not go through the member under test.
 */
namespace KNmPeaplBD.Tests
{
    using System;
    using System.Runtime.InteropServices;
    using Xunit;

    /// <summary>
    /// One short test for each member of KNmPeapl, against the stand-in server.
    /// </summary>
    [Collection("Server")]
    public class JobTests
    {
        readonly Server server;

        public JobTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Runs sql through EjecutarSQL, which must succeed, and returns its rows.
        /// </summary>
        internal static object[] Sql(KNmPeapl peapl, string sql, params object[] values)
        {
            // Builds { sql, value1, value2, … }: for ("… @p1", 5) the input is { sql, 5 }.
            object[] input = new object[values.Length + 1];
            input[0] = sql;
            values.CopyTo(input, 1);
            object data;
            string error;
            // A non-zero result fails the test, so callers only see rows from statements that ran.
            Assert.Equal(0, peapl.EjecutarSQL(input, out data, out error));
            return (object[])data;
        }

        /// <summary>
        /// Creates table (ID INTEGER PRIMARY KEY, NOMBRE TEXT) holding the given names as IDs 1, 2, ….
        /// </summary>
        internal static void CreateTable(KNmPeapl peapl, string table, params string[] names)
        {
            // Without IF NOT EXISTS a second CREATE of one name fails the test, hence one table
            // name per fact.
            Sql(peapl, "CREATE TABLE " + table + " (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
            for (int i = 0; i < names.Length; i++)
                Sql(peapl, "INSERT INTO " + table + " VALUES (@p1, @p2)", i + 1, names[i]);
        }

        [Fact]
        public void ProgramLoginAcceptsAUserAndRefusesAnEmptyOne()
        {
            using (KNmPeapl peapl = new KNmPeapl())
            {
                // Sets the address itself rather than using Connect, since the login is what is
                // checked.
                peapl.Set_Appserver("localhost", server.Port);
                object data;
                string error;
                Assert.Equal(0, peapl.ProgramLogin(new object[] { "ana", "clave" }, out data, out error));
                Assert.Equal(new object[] { "ana" }, data);
                // An empty name is refused with 1 even after a good login on this object.
                Assert.Equal(1, peapl.ProgramLogin(new object[] { "", "clave" }, out data, out error));
                Assert.Contains("obligatorios", error);
            }
        }

        [Fact]
        public void ApplyUpdatesRowsAreReturnedByGetRecordsUpToCount()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                CreateTable(peapl, "T_APPLY");
                object owner = null;
                int errors, records;
                peapl.AS_ApplyUpdates("T_APPLY", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out errors, ref owner);

                object parameters = DBNull.Value;
                object rows = peapl.AS_GetRecords("T_APPLY", -1, out records, 0, "", ref parameters, ref owner);
                // Integer columns come back as Int64, so the IDs compare as 1L and 2L.
                Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, rows);
                Assert.Equal(2, records);

                // Count 1 keeps only the first row; RecsOut counts rows returned, not rows in the
                // table.
                rows = peapl.AS_GetRecords("T_APPLY", 1, out records, 0, "", ref parameters, ref owner);
                Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, rows);
                Assert.Equal(1, records);
            }
        }

        [Fact]
        public void GetProviderNamesListsATableAndGetParamsItsColumns()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                CreateTable(peapl, "T_NAMES");
                object owner = null;
                // The names come as one comma-separated string.
                Assert.Contains("T_NAMES", ((string)peapl.AS_GetProviderNames()).Split(','));
                Assert.Equal(new object[] { "ID", "NOMBRE" }, peapl.AS_GetParams("T_NAMES", ref owner));
            }
        }

        [Fact]
        public void RowRequestReturnsOneRowAndDataRequestOfDBNullAllRows()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                CreateTable(peapl, "T_ROWS", "Ana", "Luis");
                object owner = null;
                // An INTEGER PRIMARY KEY column is the rowid in SQLite, so row 2 is ID 2.
                Assert.Equal(new object[] { 2L, "Luis" }, peapl.AS_RowRequest("T_ROWS", 2, 0, ref owner));
                Assert.Equal(new object[] { new object[] { 1L, "Ana" }, new object[] { 2L, "Luis" } }, peapl.AS_DataRequest("T_ROWS", DBNull.Value));
            }
        }

        [Fact]
        public void ExecuteRunsAnUpdateWithItsParams()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                CreateTable(peapl, "T_EXECUTE", "Ana");
                object owner = null;
                object parameters = new object[] { "Eva", 1 };
                peapl.AS_Execute("T_EXECUTE", "UPDATE T_EXECUTE SET NOMBRE = @p1 WHERE ID = @p2", ref parameters, ref owner);
                Assert.Equal(new object[] { new object[] { "Eva" } }, Sql(peapl, "SELECT NOMBRE FROM T_EXECUTE"));
            }
        }

        [Fact]
        public void EjecutarSQLReturnsRowsAndReportsAWrongStatement()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                // @p1 is 2, so the first column is 3 as Int64; @p2 comes back as x.
                Assert.Equal(new object[] { new object[] { 3L, "x" } }, Sql(peapl, "SELECT @p1 + 1, @p2", 2, "x"));
                object data;
                string error;
                // A misspelt keyword gives result 1 and a syntax error message in error rather
                // than an exception.
                Assert.Equal(1, peapl.EjecutarSQL(new object[] { "SELEC 1" }, out data, out error));
                Assert.Contains("syntax error", error);
            }
        }

        [Fact]
        public void GenericRunsAStatementAndGivesTheRowsAffected()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                CreateTable(peapl, "T_GENERIC", "Ana", "Luis", "Eva");
                object data;
                // The DELETE removes IDs 2 and 3, so data holds 2 and one row remains.
                Assert.Equal(0, peapl.Generic(new object[] { "DELETE FROM T_GENERIC WHERE ID > @p1", 1 }, out data));
                Assert.Equal(new object[] { 2 }, data);
                Assert.Single(Sql(peapl, "SELECT * FROM T_GENERIC"));
            }
        }

        [Fact]
        public void BuscarFechaServidorIsNow()
        {
            using (KNmPeapl peapl = server.Connect())
                Assert.InRange(peapl.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasRecordsTheProgramUserAndCompany()
        {
            using (KNmPeapl peapl = server.Connect("luis"))
            {
                peapl.AsignaEmpresa(new object[] { "07" });
                peapl.ActualizarSalidas("P_SALIDAS");
                // luis, given to Connect, is expected as USUARIO and 07 as EMPRESA, so
                // AsignaEmpresa must run before ActualizarSalidas.
                Assert.Equal(new object[] { new object[] { "P_SALIDAS", "luis", "07" } },
                    Sql(peapl, "SELECT PROGRAMA, USUARIO, EMPRESA FROM SALIDAS WHERE PROGRAMA = @p1", "P_SALIDAS"));
            }
        }

        [Fact]
        public void BuscarPathProgramaArregloGivesThePathOfEachProgram()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                Sql(peapl, "INSERT INTO PROGRAMAS VALUES (@p1, @p2)", "P_PATH", "/programas/p");
                object data;
                peapl.BuscarPathProgramaArreglo(new object[] { "P_PATH", "P_NINGUNO" }, "", "U", "usuario", out data);
                // The code with no row gives an empty string in its place, keeping one entry per
                // code in input order.
                Assert.Equal(new object[] { "/programas/p", "" }, data);
            }
        }

        [Fact]
        public void GenerarRMTGivesANewIdOnEachCall()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                int first = peapl.GenerarRMT(new object[] { "a", 1 });
                // The next call is expected to return first + 1, and DATOS holds the inputs joined
                // by |, so a and 1 give a|1.
                Assert.Equal(first + 1, peapl.GenerarRMT(new object[] { "b", 2 }));
                Assert.Equal(new object[] { new object[] { "a|1" } }, Sql(peapl, "SELECT DATOS FROM RMT WHERE ID = @p1", first));
            }
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            // Not in a using block, since Dispose is the step under test.
            KNmPeapl peapl = server.Connect();
            peapl.Dispose();
            Assert.Throws<COMException>(() => peapl.BuscarFechaServidor());
        }
    }
}
