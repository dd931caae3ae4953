// Stand-in for the remote application server that KNmMadep calls, which can't be had here. It
// serves IAppServerService over net.tcp with a SQLite file as its database: every answer is
// worked out from what the caller sends, and each table of the database is a Midas provider.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using KNmMadepBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorAplicacion : IAppServerService
    {
        private static string g_baseDatos;
        private static string g_usuario;
        private static string g_clave;

        private string usuarioSesion;
        private string empresaSesion;

        #region Arranque

        private static void Main(string[] args)
        {
            ServiceHost host = Abrir(args[0], args[1], args[2], args[3]);
            Console.WriteLine("Servidor en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the server at net.tcp://localhost:puerto/IAppServerService. The caller closes the
        /// host that is returned.
        /// </summary>
        public static ServiceHost Abrir(string puerto, string baseDatos, string usuario, string clave)
        {
            g_baseDatos = Path.GetFullPath(baseDatos);
            g_usuario = usuario;
            g_clave = clave;
            Ejecutar("CREATE TABLE IF NOT EXISTS bitacora (usuario, empresa, metodo, datos)", null, comando => comando.ExecuteNonQuery());
            ServiceHost host = new ServiceHost(typeof(ServidorAplicacion));
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/IAppServerService");
            host.Open();
            return host;
        }

        #endregion

        #region Base de datos

        /// <summary>
        /// Runs uso on the statement, with the values bound in order to its ? placeholders, and
        /// then disposes the command and its connection: Mono's SQLite provider only closes a
        /// connection whose commands are disposed. Under Mono, ServiceHost.Open leaves an ambient
        /// transaction on the thread that opened it; Enlist=false keeps each statement committing
        /// on its own.
        /// </summary>
        private static T Ejecutar<T>(string sql, object[] valores, Func<SqliteCommand, T> uso)
        {
            using (SqliteConnection conexion = new SqliteConnection("Data Source=" + g_baseDatos + ";Enlist=false"))
            using (SqliteCommand comando = new SqliteCommand(sql, conexion))
            {
                conexion.Open();
                foreach (object valor in valores ?? new object[0])
                {
                    comando.Parameters.Add(new SqliteParameter { Value = valor });
                }
                return uso(comando);
            }
        }

        /// <summary>
        /// Each row as an object[] of its values, DBNull given as null.
        /// </summary>
        private static List<object> Filas(SqliteCommand comando)
        {
            List<object> filas = new List<object>();
            using (SqliteDataReader lector = comando.ExecuteReader())
            {
                while (lector.Read())
                {
                    object[] fila = new object[lector.FieldCount];
                    lector.GetValues(fila);
                    filas.Add(fila.Select(valor => valor is DBNull ? null : valor).ToArray());
                }
            }
            return filas;
        }

        /// <summary>
        /// A provider is a table of the database; its name, quoted, is returned.
        /// </summary>
        private static string Tabla(string proveedor)
        {
            if (Ejecutar("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ?", new object[] { proveedor }, comando => Convert.ToInt32(comando.ExecuteScalar())) == 0)
            {
                throw new FaultException("Proveedor desconocido: " + proveedor);
            }
            return "\"" + proveedor + "\"";
        }

        /// <summary>
        /// The rows of the query, at most maximo of them (-1: all).
        /// </summary>
        private static DataTable Llenar(string sql, object[] valores, string proveedor, int maximo)
        {
            DataTable tabla = new DataTable(proveedor);
            Ejecutar(sql, valores, comando => new SqliteDataAdapter(comando).Fill(tabla));
            while (maximo >= 0 && tabla.Rows.Count > maximo)
            {
                tabla.Rows.RemoveAt(maximo);
            }
            return tabla;
        }

        /// <summary>
        /// A packet: the XML of a DataTable with its schema.
        /// </summary>
        private static string Paquete(DataTable tabla)
        {
            StringWriter texto = new StringWriter();
            tabla.WriteXml(texto, XmlWriteMode.WriteSchema);
            return texto.ToString();
        }

        private void Bitacora(string metodo, string datos)
        {
            Ejecutar("INSERT INTO bitacora (usuario, empresa, metodo, datos) VALUES (?, ?, ?, ?)", new object[] { usuarioSesion, empresaSesion, metodo, datos }, comando => comando.ExecuteNonQuery());
        }

        private void VerificarSesion()
        {
            if (usuarioSesion == null)
            {
                throw new FaultException("Sesion no iniciada");
            }
        }

        #endregion

        #region Login

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN != null && pDataIN.Length == 2 && g_usuario.Equals(pDataIN[0]) && g_clave.Equals(pDataIN[1]))
            {
                usuarioSesion = g_usuario;
                pDataOUT = new object[] { usuarioSesion };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        #endregion

        #region Reflexion

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            VerificarSesion();
            MethodInfo metodo = GetType().GetMethod((string)pDataIN[0]);
            if (metodo == null)
            {
                pDataOUT = new object[] { "Metodo no encontrado: " + pDataIN[0] };
                return 1;
            }
            pDataOUT = new object[] { metodo.Invoke(this, pDataIN.Skip(1).ToArray()) };
            return 0;
        }

        #endregion

        #region Metodos

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            VerificarSesion();
            empresaSesion = Convert.ToString(pDataIN[0]);
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            VerificarSesion();
            Bitacora("ActualizarSalidas", pStCodProg);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            VerificarSesion();
            if (pDataIN == null || pDataIN.Length == 0)
            {
                return 1;
            }
            Bitacora("GenerarRMT", string.Join(",", pDataIN));
            return 0;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            VerificarSesion();
            string carpeta = Path.GetDirectoryName(g_baseDatos);
            pDataOUT = pArrPrograma.Select(codigo => Path.Combine(carpeta, codigo + ".exe"))
                .Select(ruta => (object)(File.Exists(ruta) ? ruta : "")).ToArray();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            VerificarSesion();
            List<object> filas;
            try
            {
                filas = Ejecutar((string)pDataIN[0], pDataIN.Skip(1).ToArray(), Filas);
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
            pDataOUT = filas.ToArray();
            pStError = "";
            return 0;
        }

        #endregion

        #region Proveedores Midas

        public object AS_GetProviderNames()
        {
            VerificarSesion();
            List<object> tablas = Ejecutar("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name", null, Filas);
            return string.Join(",", tablas.Select(fila => ((object[])fila)[0]));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            VerificarSesion();
            string tabla = Tabla(ProviderName);
            DataTable filas = string.IsNullOrEmpty(CommandText) ? Llenar("SELECT * FROM " + tabla, null, ProviderName, Count) : Llenar(CommandText, Params, ProviderName, Count);
            RecsOut = filas.Rows.Count;
            // The packet is a DataTable's XML with its schema, not the DataSnap data packet that a
            // provider returns.
            return Paquete(filas);
        }

        /// <summary>
        /// Delta is the DiffGram of a DataTable's changes. Rows that fail are counted and their
        /// errors returned; the others are applied.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // MaxErrors is ignored here, so every failing row is recorded and the rest are still
            // applied. A DataSnap provider stops after MaxErrors errors unless MaxErrors is -1,
            // and it returns a packet of the rows that failed rather than their error texts.
            VerificarSesion();
            DataSet datos = new DataSet();
            DataTable tabla = Ejecutar("SELECT * FROM " + Tabla(ProviderName), null, comando =>
            {
                using (SqliteDataAdapter adaptador = new SqliteDataAdapter(comando))
                using (SqliteCommandBuilder constructor = new SqliteCommandBuilder(adaptador))
                {
                    adaptador.ContinueUpdateOnError = true;
                    DataTable cambios = adaptador.FillSchema(datos, SchemaType.Source, ProviderName)[0];
                    datos.ReadXml(new StringReader((string)Delta), XmlReadMode.DiffGram);
                    adaptador.Update(cambios);
                    return cambios;
                }
            });
            DataRow[] errores = tabla.GetErrors();
            ErrorCount = errores.Length;
            return ErrorCount == 0 ? null : string.Join("\n", errores.Select(fila => fila.RowError));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            VerificarSesion();
            Tabla(ProviderName);
            Ejecutar(CommandText, Params as object[] ?? new object[] { Params }, comando => comando.ExecuteNonQuery());
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            // Returns the table's column names joined by commas, where a DataSnap provider returns
            // a packet of its parameters.
            VerificarSesion();
            DataTable tabla = Llenar("SELECT * FROM " + Tabla(ProviderName), null, ProviderName, 0);
            return string.Join(",", tabla.Columns.Cast<DataColumn>().Select(columna => columna.ColumnName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            // Row is taken as a rowid and RequestType is ignored, whereas a DataSnap provider
            // receives the record itself as a packet.
            VerificarSesion();
            return Paquete(Llenar("SELECT * FROM " + Tabla(ProviderName) + " WHERE rowid = ?", new object[] { Row }, ProviderName, 1));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            VerificarSesion();
            Tabla(ProviderName);
            string consulta = (string)Data[0];
            object valor = consulta == "" ? null : Ejecutar(consulta, null, comando => comando.ExecuteScalar());
            return valor is DBNull ? null : valor;
        }

        #endregion
    }
}
