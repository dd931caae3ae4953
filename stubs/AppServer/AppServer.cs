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
            using (SqliteConnection conexion = Conectar())
            {
                Comando(conexion, "CREATE TABLE IF NOT EXISTS bitacora (usuario, empresa, metodo, datos)").ExecuteNonQuery();
            }
            ServiceHost host = new ServiceHost(typeof(ServidorAplicacion));
            host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/IAppServerService");
            host.Open();
            return host;
        }

        #endregion

        #region Base de datos

        /// <summary>
        /// Under Mono, ServiceHost.Open leaves an ambient transaction on the thread that opened it;
        /// Enlist=false keeps each statement committing on its own.
        /// </summary>
        private static SqliteConnection Conectar()
        {
            SqliteConnection conexion = new SqliteConnection("Data Source=" + g_baseDatos + ";Enlist=false");
            conexion.Open();
            return conexion;
        }

        /// <summary>
        /// The values are bound in order to the ? placeholders of the statement.
        /// </summary>
        private static SqliteCommand Comando(SqliteConnection conexion, string sql, params object[] valores)
        {
            SqliteCommand comando = new SqliteCommand(sql, conexion);
            foreach (object valor in valores ?? new object[0])
            {
                comando.Parameters.Add(new SqliteParameter { Value = valor });
            }
            return comando;
        }

        /// <summary>
        /// A provider is a table of the database; its name, quoted, is returned.
        /// </summary>
        private static string Tabla(SqliteConnection conexion, string proveedor)
        {
            if (Convert.ToInt32(Comando(conexion, "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = ?", proveedor).ExecuteScalar()) == 0)
            {
                throw new FaultException("Proveedor desconocido: " + proveedor);
            }
            return "\"" + proveedor + "\"";
        }

        /// <summary>
        /// The rows of the query, at most maximo of them (-1: all), as a packet: the XML of a
        /// DataTable with its schema.
        /// </summary>
        private static string Paquete(SqliteCommand comando, string proveedor, int maximo, out int filas)
        {
            DataTable tabla = new DataTable(proveedor);
            new SqliteDataAdapter(comando).Fill(tabla);
            while (maximo >= 0 && tabla.Rows.Count > maximo)
            {
                tabla.Rows.RemoveAt(maximo);
            }
            filas = tabla.Rows.Count;
            StringWriter texto = new StringWriter();
            tabla.WriteXml(texto, XmlWriteMode.WriteSchema);
            return texto.ToString();
        }

        private void Bitacora(string metodo, string datos)
        {
            using (SqliteConnection conexion = Conectar())
            {
                Comando(conexion, "INSERT INTO bitacora (usuario, empresa, metodo, datos) VALUES (?, ?, ?, ?)", usuarioSesion, empresaSesion, metodo, datos).ExecuteNonQuery();
            }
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
            List<object> filas = new List<object>();
            try
            {
                using (SqliteConnection conexion = Conectar())
                using (SqliteDataReader lector = Comando(conexion, (string)pDataIN[0], pDataIN.Skip(1).ToArray()).ExecuteReader())
                {
                    while (lector.Read())
                    {
                        object[] fila = new object[lector.FieldCount];
                        lector.GetValues(fila);
                        filas.Add(fila.Select(valor => valor is DBNull ? null : valor).ToArray());
                    }
                }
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
            List<string> nombres = new List<string>();
            using (SqliteConnection conexion = Conectar())
            using (SqliteDataReader lector = Comando(conexion, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name").ExecuteReader())
            {
                while (lector.Read())
                {
                    nombres.Add(lector.GetString(0));
                }
            }
            return string.Join(",", nombres);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            VerificarSesion();
            using (SqliteConnection conexion = Conectar())
            {
                string tabla = Tabla(conexion, ProviderName);
                SqliteCommand comando = string.IsNullOrEmpty(CommandText) ? Comando(conexion, "SELECT * FROM " + tabla) : Comando(conexion, CommandText, Params);
                return Paquete(comando, ProviderName, Count, out RecsOut);
            }
        }

        /// <summary>
        /// Delta is the DiffGram of a DataTable's changes. Rows that fail are counted and their
        /// errors returned; the others are applied.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            VerificarSesion();
            using (SqliteConnection conexion = Conectar())
            {
                SqliteDataAdapter adaptador = new SqliteDataAdapter(Comando(conexion, "SELECT * FROM " + Tabla(conexion, ProviderName)));
                new SqliteCommandBuilder(adaptador);
                adaptador.ContinueUpdateOnError = true;
                DataSet datos = new DataSet();
                DataTable tabla = adaptador.FillSchema(datos, SchemaType.Source, ProviderName)[0];
                datos.ReadXml(new StringReader((string)Delta), XmlReadMode.DiffGram);
                adaptador.Update(tabla);
                DataRow[] errores = tabla.GetErrors();
                ErrorCount = errores.Length;
                return ErrorCount == 0 ? null : string.Join("\n", errores.Select(fila => fila.RowError));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            VerificarSesion();
            using (SqliteConnection conexion = Conectar())
            {
                Tabla(conexion, ProviderName);
                Comando(conexion, CommandText, Params as object[] ?? new object[] { Params }).ExecuteNonQuery();
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            VerificarSesion();
            using (SqliteConnection conexion = Conectar())
            using (SqliteDataReader lector = Comando(conexion, "SELECT * FROM " + Tabla(conexion, ProviderName)).ExecuteReader(CommandBehavior.SchemaOnly))
            {
                return string.Join(",", Enumerable.Range(0, lector.FieldCount).Select(lector.GetName));
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            VerificarSesion();
            int filas;
            using (SqliteConnection conexion = Conectar())
            {
                return Paquete(Comando(conexion, "SELECT * FROM " + Tabla(conexion, ProviderName) + " WHERE rowid = ?", Row), ProviderName, 1, out filas);
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            VerificarSesion();
            using (SqliteConnection conexion = Conectar())
            {
                Tabla(conexion, ProviderName);
                string consulta = (string)Data[0];
                object valor = consulta == "" ? null : Comando(conexion, consulta).ExecuteScalar();
                return valor is DBNull ? null : valor;
            }
        }

        #endregion
    }
}
