/*
 * Runs KNmMadep end to end over net.tcp. xUnit builds one instance per test, so the constructor
 * and Dispose open and remove a server and database for every test; the database starts with only
 * the bitacora table. Conectado logs a new client in, ConClientes adds a two-row clientes table
 * through EjecutarSQL, and Tabla turns the XML packets of the provider calls back into DataTables.
 * Reabrir restarts the server between calls, so tests can check what the client does when its
 * connection drops and when the password changes.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KNmMadepBD;
using Xunit;

namespace KNmMadepBD.Tests
{
    /// <summary>
    /// Each test drives KNmMadep as a client does, against the stand-in server opened in this
    /// process on a free port with a fresh database.
    /// </summary>
    public class KNmMadepTests : IDisposable
    {
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string baseDatos;
        private readonly string puerto;
        private ServiceHost servidor;

        public KNmMadepTests()
        {
            Directory.CreateDirectory(carpeta);
            baseDatos = Path.Combine(carpeta, "datos.db");
            // Port 0 lets the system pick a free loopback port; the listener is stopped straight
            // away so the server can bind that port.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            servidor = ServidorAplicacion.Abrir(puerto, baseDatos, "admin", "secreto");
        }

        public void Dispose()
        {
            // Abort does not wait for the sessions that tests leave open, as Close would. Deleting
            // the folder afterwards removes the database and any .exe a test wrote.
            servidor.Abort();
            Directory.Delete(carpeta, true);
        }

        #region Ayudas

        private KNmMadep Conectado()
        {
            KNmMadep madep = new KNmMadep();
            madep.Set_Appserver("localhost", puerto);
            object datos;
            string error;
            Assert.Equal(0, madep.ProgramLogin(new object[] { "admin", "secreto" }, out datos, out error));
            Assert.Equal(new object[] { "admin" }, datos);
            return madep;
        }

        /// <summary>
        /// Closes the stand-in and opens it again on the same port and database.
        /// </summary>
        private void Reabrir(string clave)
        {
            // The new host shares the port and the database file, so tables and rows survive, but
            // sessions on the old host end. From then on clave is the only password accepted.
            servidor.Close();
            servidor = ServidorAplicacion.Abrir(puerto, baseDatos, "admin", clave);
        }

        private static object[] Sql(KNmMadep madep, params object[] sentencia)
        {
            object filas;
            string error;
            // Status 0 is asserted, so this helper only suits statements that are expected to
            // succeed; each element of the result is one row as an object[].
            Assert.Equal(0, madep.EjecutarSQL(sentencia, out filas, out error));
            return (object[])filas;
        }

        private static KNmMadep ConClientes(KNmMadep madep)
        {
            Sql(madep, "CREATE TABLE clientes (id INTEGER PRIMARY KEY, nombre TEXT, saldo INTEGER)");
            // Ana gets id 1 with saldo 10 and Luis gets id 2 with saldo null. id is an INTEGER
            // PRIMARY KEY, so it is also the rowid that AS_RowRequest looks up.
            Sql(madep, "INSERT INTO clientes (nombre, saldo) VALUES (?, ?), (?, ?)", "Ana", 10, "Luis", null);
            return madep;
        }

        private static DataTable Tabla(object paquete)
        {
            DataTable tabla = new DataTable();
            tabla.ReadXml(new StringReader((string)paquete));
            // AcceptChanges marks the loaded rows Unchanged, so a later GetChanges holds only the
            // test's own edits.
            tabla.AcceptChanges();
            return tabla;
        }

        #endregion

        #region Trabajos

        [Fact]
        public void LlamadaAntesDeSetAppserverFallaConCOMException()
        {
            KNmMadep madep = new KNmMadep();
            Assert.Throws<COMException>(() => madep.BuscarFechaServidor());
        }

        [Fact]
        public void LoginDevuelveElUsuarioOElErrorDelServidor()
        {
            KNmMadep madep = Conectado();
            object datos;
            string error;
            // Status 1 and the server's error text come back unchanged to a client that is already
            // logged in.
            Assert.Equal(1, madep.ProgramLogin(new object[] { "admin", "mala" }, out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
        }

        [Fact]
        public void FechaDelServidor()
        {
            DateTime fecha = Conectado().BuscarFechaServidor();
            // Server and test share one process and one clock; a minute either way leaves room for
            // the call.
            Assert.InRange(fecha, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void SqlCreaInsertaYLee()
        {
            KNmMadep madep = ConClientes(Conectado());
            // With ? bound to 1, Ana matches because 10 > 1 and Luis matches through IS NULL.
            // SQLite integers come back as long, hence 10L.
            object[] filas = Sql(madep, "SELECT nombre, saldo FROM clientes WHERE saldo > ? OR saldo IS NULL ORDER BY id", 1);
            Assert.Equal(new object[] { "Ana", 10L }, (object[])filas[0]);
            Assert.Equal(new object[] { "Luis", null }, (object[])filas[1]);
            object salida;
            string error;
            // A statement that SQLite can't parse gives status 1 and SQLite's message instead of
            // an exception.
            Assert.Equal(1, madep.EjecutarSQL(new object[] { "SELEC 1" }, out salida, out error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void GenericLlamaAlMetodoPorNombre()
        {
            object salida;
            Assert.Equal(0, Conectado().Generic(new object[] { "AS_GetProviderNames" }, out salida));
            // The named method's result comes back as the only element; the fresh database has
            // just bitacora.
            Assert.Equal(new object[] { "bitacora" }, salida);
        }

        [Fact]
        public void RutasDeProgramas()
        {
            // The server looks for CODE.exe beside its database, which lives in carpeta. NOM002
            // has no file, so its entry is "".
            string ruta = Path.Combine(carpeta, "NOM001.exe");
            File.WriteAllText(ruta, "");
            object rutas;
            Conectado().BuscarPathProgramaArreglo(new object[] { "NOM001", "NOM002" }, "", "A", "admin", out rutas);
            Assert.Equal(new object[] { ruta, "" }, rutas);
        }

        [Fact]
        public void EmpresaSalidasYRmtQuedanEnLaBitacora()
        {
            KNmMadep madep = Conectado();
            madep.AsignaEmpresa(new object[] { "EMP1" });
            madep.ActualizarSalidas("NOM001");
            Assert.Equal(0, madep.GenerarRMT(new object[] { "A", 7 }));
            // Both entries carry the session's user and the company set by AsignaEmpresa;
            // GenerarRMT's values are joined with commas, so { "A", 7 } gives "A,7".
            object[] filas = Sql(madep, "SELECT usuario, empresa, metodo, datos FROM bitacora ORDER BY rowid");
            Assert.Equal(new object[] { "admin", "EMP1", "ActualizarSalidas", "NOM001" }, (object[])filas[0]);
            Assert.Equal(new object[] { "admin", "EMP1", "GenerarRMT", "A,7" }, (object[])filas[1]);
        }

        [Fact]
        public void LecturaDeUnProveedor()
        {
            KNmMadep madep = ConClientes(Conectado());
            object dueno = "D";
            object parametros = DBNull.Value;
            int registros;
            Assert.Equal("bitacora,clientes", madep.AS_GetProviderNames());
            // Count 1 keeps only the first row. Params goes in as DBNull and is expected back as
            // "".
            DataTable tabla = Tabla(madep.AS_GetRecords("clientes", 1, out registros, 0, null, ref parametros, ref dueno));
            Assert.Equal(1, registros);
            Assert.Equal("Ana", tabla.Rows[0]["nombre"]);
            Assert.Equal("", parametros);
            parametros = new object[] { "Luis" };
            tabla = Tabla(madep.AS_GetRecords("clientes", -1, out registros, 0, "SELECT * FROM clientes WHERE nombre = ?", ref parametros, ref dueno));
            Assert.Equal(1, registros);
            Assert.Equal("", parametros);
            Assert.Equal("id,nombre,saldo", madep.AS_GetParams("clientes", ref dueno));
            // 2 is Luis's id and so his rowid.
            Assert.Equal("Luis", Tabla(madep.AS_RowRequest("clientes", 2, 0, ref dueno)).Rows[0]["nombre"]);
            Assert.Equal(2L, madep.AS_DataRequest("clientes", new object[] { "SELECT count(*) FROM clientes" }));
            Assert.Null(madep.AS_DataRequest("clientes", DBNull.Value));
            // OwnerData comes back as it went in.
            Assert.Equal("D", dueno);
        }

        [Fact]
        public void EscrituraDeUnProveedor()
        {
            KNmMadep madep = ConClientes(Conectado());
            object dueno = null;
            object parametros = DBNull.Value;
            int registros;
            DataTable tabla = Tabla(madep.AS_GetRecords("clientes", -1, out registros, 0, "", ref parametros, ref dueno));
            tabla.Rows[1]["saldo"] = 3;
            StringWriter delta = new StringWriter();
            // The DiffGram holds only Luis's changed row, because Tabla accepted the loaded rows.
            tabla.GetChanges().WriteXml(delta, XmlWriteMode.DiffGram);
            int errores;
            // A clean apply gives null on the server and arrives here as DBNull.Value.
            Assert.Equal(DBNull.Value, madep.AS_ApplyUpdates("clientes", delta.ToString(), -1, out errores, ref dueno));
            Assert.Equal(0, errores);
            Assert.Equal(new object[] { 3L }, (object[])Sql(madep, "SELECT saldo FROM clientes WHERE nombre = ?", "Luis")[0]);
            // Under Mono a dropped connection ends in a timeout: the updates are not sent again.
            Reabrir("secreto");
            Assert.Throws<COMException>(() => madep.AS_ApplyUpdates("clientes", delta.ToString(), -1, out errores, ref dueno));
            parametros = "Ana";
            // The next call works on the restarted server; a single non-array Params is bound as
            // the only value, which deletes Ana.
            madep.AS_Execute("clientes", "DELETE FROM clientes WHERE nombre = ?", ref parametros, ref dueno);
            Assert.Single(Sql(madep, "SELECT * FROM clientes"));
        }

        [Fact]
        public void ReconectaYVuelveAEntrar()
        {
            KNmMadep madep = ConClientes(Conectado());
            Reabrir("secreto");
            object salida;
            string error;
            // Under Mono a dropped connection ends in a timeout: the statement is not sent again.
            COMException ex = Assert.Throws<COMException>(() => madep.EjecutarSQL(new object[] { "DELETE FROM clientes" }, out salida, out error));
            // The two rows left show that the DELETE was not run, and this Sql call goes through
            // on the new host.
            Assert.Contains("ingrese nuevamente", ex.Message);
            Assert.Equal(2, Sql(madep, "SELECT * FROM clientes").Length);
            Reabrir("secreto");
            object dueno = null;
            object parametros = DBNull.Value;
            int registros;
            // After this restart, a provider read goes through and still sees both rows.
            madep.AS_GetRecords("clientes", -1, out registros, 0, "", ref parametros, ref dueno);
            Assert.Equal(2, registros);
            Reabrir("otra");
            ex = Assert.Throws<COMException>(() => madep.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out error));
            // The server's login refusal text becomes the exception message.
            Assert.Equal("Usuario o clave incorrectos", ex.Message);
        }

        [Fact]
        public void ProveedorDesconocidoLlevaElTextoDelServidor()
        {
            object dueno = null;
            COMException ex = Assert.Throws<COMException>(() => Conectado().AS_GetParams("noexiste", ref dueno));
            // The server's fault text is carried into the COMException message.
            Assert.Contains("Proveedor desconocido: noexiste", ex.Message);
        }

        #endregion
    }
}
