// Stand-in for the application server that KNmPeapl forwards its calls to, which can't be had here:
// a small console program serving the IKNmPeaplWCF contract over net.tcp from one in-memory SQLite
// database shared by all sessions. Its sign-in is a plain stand-in that takes any non-empty user and
// password. A provider name is a table name.
namespace KNmPeaplBD.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;
    using KactusDiscovery;
    using KNmPeaplBD.ServiceReference;
    using Mono.Data.Sqlite;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmPeaplWCF : IKNmPeaplWCF
    {
        static readonly SqliteConnection db = CreateDatabase();

        string user;
        object company;

        static void Main(string[] args)
        {
            ServiceHost host = Open(args.Length > 0 ? int.Parse(args[0]) : 8090);
            Console.WriteLine(host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the server at net.tcp://localhost:{port}/IKNmPeaplWCF.
        /// </summary>
        public static ServiceHost Open(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KNmPeaplWCF));
            KnownTypesBehavior.Apply(host.AddServiceEndpoint(typeof(IKNmPeaplWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKNmPeaplWCF"));
            host.Open();
            EmptyAcceptedChannels(host.ChannelDispatchers[0].Listener);
            return host;
        }

        /// <summary>
        /// Mono's net.tcp listener keeps the channels it accepted in a list, and for each new
        /// connection reads the remote address of every channel in it. A channel whose socket is
        /// closed but that is not yet out of the list makes that read throw, and the new connection
        /// is then dropped unanswered. The listener needs the list for nothing else, so it is given
        /// one that stays empty. Other runtimes have no such field, and nothing is changed there.
        /// </summary>
        static void EmptyAcceptedChannels(object listener)
        {
            while (listener != null)
            {
                FieldInfo channels = listener.GetType().GetField("accepted_channels", BindingFlags.NonPublic | BindingFlags.Instance);
                if (channels != null)
                {
                    channels.SetValue(listener, Activator.CreateInstance(typeof(EmptyList<>).MakeGenericType(channels.FieldType.GetGenericArguments())));
                    return;
                }
                FieldInfo inner = listener.GetType().GetField("inner_listener", BindingFlags.NonPublic | BindingFlags.Instance);
                listener = inner == null ? null : inner.GetValue(listener);
            }
        }

        class EmptyList<T> : SynchronizedCollection<T>
        {
            protected override void InsertItem(int index, T item)
            {
            }
        }

        static SqliteConnection CreateDatabase()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "CREATE TABLE PROGRAMAS (CODIGO TEXT PRIMARY KEY, PATH TEXT); " +
                    "CREATE TABLE SALIDAS (PROGRAMA, USUARIO, EMPRESA, FECHA); CREATE TABLE RMT (ID INTEGER PRIMARY KEY, DATOS TEXT)";
                command.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Runs sql with values bound as @p1, @p2, … through run. An SQLite error becomes a fault
        /// carrying its message.
        /// </summary>
        static T Run<T>(string sql, IEnumerable<object> values, Func<SqliteCommand, T> run)
        {
            lock (db)
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    int n = 0;
                    foreach (object value in values)
                        command.Parameters.AddWithValue("@p" + ++n, value);
                    try
                    {
                        return run(command);
                    }
                    catch (SqliteException e)
                    {
                        throw new FaultException(e.Message);
                    }
                }
            }
        }

        static int Execute(string sql, IEnumerable<object> values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        static object[] Query(string sql, params object[] values)
        {
            return Run(sql, values, command =>
            {
                List<object> rows = new List<object>();
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        // DBNull does not serialize, so a NULL column is sent as null.
                        rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                    }
                return rows.ToArray();
            });
        }

        static string Table(string provider)
        {
            return "\"" + provider.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The list "@p1, @p2, …" with one parameter for each value.
        /// </summary>
        static string Parameters(object[] values)
        {
            return string.Join(", ", values.Select((v, i) => "@p" + (i + 1)));
        }

        void CheckLogin()
        {
            if (user == null)
                throw new FaultException("Sesión no iniciada");
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Execute("INSERT OR REPLACE INTO " + Table(ProviderName) + " VALUES (" + Parameters(row) + ")", row);
                }
                catch (FaultException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            object[] rows = Query(CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText,
                Params.Where(v => !"".Equals(v)).ToArray());
            if (Count != -1)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            if (Data.Length == 1 && "".Equals(Data[0]))
                return Query("SELECT * FROM " + Table(ProviderName));
            return Query("SELECT * FROM " + Table(ProviderName) + " WHERE rowid IN (" + Parameters(Data) + ")", Data);
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Run("SELECT * FROM " + Table(ProviderName) + " LIMIT 0", new object[0], command =>
            {
                using (SqliteDataReader reader = command.ExecuteReader())
                    return Enumerable.Range(0, reader.FieldCount).Select(i => (object)reader.GetName(i)).ToArray();
            });
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            return Query("SELECT * FROM " + Table(ProviderName) + " WHERE rowid = @p1", Row).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            Execute(CommandText, Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN[0] as string;
            string password = pDataIN[1] as string;
            pDataOUT = null;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                pStError = "El usuario y la contraseña son obligatorios";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = new object[] { Execute((string)pDataIN[0], pDataIN.Skip(1)) };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Execute("INSERT INTO SALIDAS VALUES (@p1, @p2, @p3, @p4)", new object[] { pStCodProg, user, company, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(p => ((object[])Query("SELECT PATH FROM PROGRAMAS WHERE CODIGO = @p1", p).FirstOrDefault() ?? new object[] { "" })[0]).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return Run("INSERT INTO RMT (DATOS) VALUES (@p1); SELECT last_insert_rowid()", new object[] { string.Join("|", pDataIN) },
                command => (int)(long)command.ExecuteScalar());
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            }
            catch (FaultException e)
            {
                pDataOUT = null;
                pStError = e.Message;
                return 1;
            }
        }
    }
}
