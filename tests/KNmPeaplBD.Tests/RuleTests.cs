/*
 * Each fact drives one error path through a connection to the shared server and checks the
 * exception type or text KNmPeapl gives back. The lost-session fact sets up five connections,
 * calls server.Restart, and then checks how each one behaves.
 */
namespace KNmPeaplBD.Tests
{
    using System;
    using System.Runtime.InteropServices;
    using Xunit;

    /// <summary>
    /// The rules and error paths that the members rest on: argument wrapping, fault mapping and the
    /// relogin after a lost session.
    /// </summary>
    [Collection("Server")]
    public class RuleTests
    {
        readonly Server server;

        /// <summary>
        /// Text expected at the end of a COMException message after the session was lost.
        /// </summary>
        const string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public RuleTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void AServerFaultReachesTheCallerAsCOMExceptionWithItsMessage()
        {
            object owner = null;
            object parameters = DBNull.Value;
            int records;
            using (KNmPeapl peapl = server.Connect())
            {
                // No test creates T_NINGUNA, so the fault text expected in COMException.Message is
                // a no such table message.
                COMException fault = Assert.Throws<COMException>(() => peapl.AS_GetRecords("T_NINGUNA", -1, out records, 0, "", ref parameters, ref owner));
                Assert.Contains("no such table: T_NINGUNA", fault.Message);
            }

            using (KNmPeapl peapl = new KNmPeapl())
            {
                peapl.Set_Appserver("localhost", server.Port);
                // Address set but no login: the message is exactly Sesión no iniciada.
                Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => peapl.BuscarFechaServidor()).Message);
            }
        }

        [Fact]
        public void ACallBeforeSetAppserverThrowsCOMException()
        {
            // No address was set, and the failure still comes as COMException.
            Assert.Throws<COMException>(() => new KNmPeapl().BuscarFechaServidor());
        }

        [Fact]
        public void GetRecordsWrapsASingleParamAndClearsParamsAndSendsNullCommandTextAsEmpty()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                JobTests.CreateTable(peapl, "T_PARAMS", "Ana", "Luis");
                object owner = null;
                int records;
                object parameters = 2;
                Assert.Equal(new object[] { new object[] { "Luis" } },
                    peapl.AS_GetRecords("T_PARAMS", -1, out records, 0, "SELECT NOMBRE FROM T_PARAMS WHERE ID = @p1", ref parameters, ref owner));
                // After the call, parameters holds an empty string, which the next call passes on.
                Assert.Equal("", parameters);

                // A null CommandText acts as empty and reads both rows.
                Assert.Equal(2, ((object[])peapl.AS_GetRecords("T_PARAMS", -1, out records, 0, null, ref parameters, ref owner)).Length);
            }
        }

        [Fact]
        public void ApplyUpdatesReturnsDBNullWhenNoRowFailsAndTheErrorsOtherwise()
        {
            using (KNmPeapl peapl = server.Connect())
            {
                JobTests.CreateTable(peapl, "T_ERRORS");
                object owner = null;
                int errors;
                // With no failing row the result is DBNull, not null.
                Assert.Equal(DBNull.Value, peapl.AS_ApplyUpdates("T_ERRORS", new object[] { new object[] { 1, "Ana" } }, 0, out errors, ref owner));
                Assert.Equal(0, errors);

                // Row 2 fits; row 3 has three values for two columns and fails, so ErrorCount is 1
                // and the result holds that one message.
                object result = peapl.AS_ApplyUpdates("T_ERRORS", new object[] { new object[] { 2, "Luis" }, new object[] { 3, "Eva", "sobra" } }, 0, out errors, ref owner);
                Assert.Equal(1, errors);
                Assert.Contains("3 values", (string)Assert.Single((object[])result));
            }
        }

        [Fact]
        public void ALostSessionLogsInAgainWithTheLastLoginOrReportsIt()
        {
            KNmPeapl records = server.Connect();
            KNmPeapl sql = server.Connect();
            KNmPeapl apply = server.Connect();
            KNmPeapl generic = server.Connect();
            JobTests.CreateTable(generic, "T_LOST", "Ana");
            KNmPeapl refused = server.Connect();
            object data;
            string error;
            // This login fails, and error keeps its text for the check after the restart.
            refused.ProgramLogin(new object[] { "", "" }, out data, out error);

            server.Restart();

            object owner = null;
            object parameters = DBNull.Value;
            int count;
            // The first call on records after the restart still returns Ana.
            Assert.Equal(new object[] { new object[] { 1L, "Ana" } }, records.AS_GetRecords("T_LOST", -1, out count, 0, "", ref parameters, ref owner));
            // Mono reports the first call on a lost session as a timeout, which logs in again but is
            // not resent, since the server may already have run it.
            Assert.EndsWith(Message, Assert.Throws<COMException>(() => JobTests.Sql(sql, "SELECT NOMBRE FROM T_LOST")).Message);
            Assert.Equal(new object[] { new object[] { "Ana" } }, JobTests.Sql(sql, "SELECT NOMBRE FROM T_LOST"));
            int errors;
            Assert.EndsWith(Message, Assert.Throws<COMException>(() => apply.AS_ApplyUpdates("T_LOST", new object[] { new object[] { 2, "Luis" } }, 0, out errors, ref owner)).Message);
            // refused has no good login to repeat, so the call fails with the text of its refused
            // login.
            Assert.Equal(error, Assert.Throws<COMException>(() => refused.AS_GetRecords("T_LOST", -1, out count, 0, "", ref parameters, ref owner)).Message);

            COMException lost = Assert.Throws<COMException>(() => generic.Generic(new object[] { "DELETE FROM T_LOST" }, out data));
            Assert.EndsWith(Message, lost.Message);
            // One row means neither apply's insert nor generic's DELETE took effect: either would
            // change the count.
            Assert.Single(JobTests.Sql(sql, "SELECT * FROM T_LOST"));
            foreach (KNmPeapl peapl in new[] { records, sql, apply, refused })
                peapl.Dispose();
        }

        [Fact]
        public void DataRequestOfAValueThatIsNoArrayThrowsInvalidCastException()
        {
            // The expected exception is InvalidCastException itself, not COMException.
            using (KNmPeapl peapl = server.Connect())
                Assert.Throws<InvalidCastException>(() => peapl.AS_DataRequest("T_NINGUNA", 5));
        }
    }
}
