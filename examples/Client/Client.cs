/*
 * Logs in to the application server named on the command line, prints the server's date, runs one
 * SQL statement and prints each returned row joined by " | ". A refused login disposes the client
 * and stops.
 */
using System;
using System.Linq;
using KNmMadepBD;

namespace Client
{
    /// <summary>
    /// Does a desktop client's part: Client.exe HOST PORT USER PASSWORD STATEMENT [VALUES...]
    /// </summary>
    public class Programa
    {
        public static void Main(string[] args)
        {
            KNmMadep madep = new KNmMadep();
            madep.Set_Appserver(args[0], args[1]);

            #region Login
            object datosLogin;
            string error;
            int estado = madep.ProgramLogin(new object[] { args[2], args[3] }, out datosLogin, out error);
            Console.WriteLine("Login: " + estado + " " + error);
            if (estado != 0)
            {
                madep.Dispose();
                return;
            }
            #endregion

            #region SQL
            Console.WriteLine("Fecha del servidor: " + madep.BuscarFechaServidor());
            object filas;
            // The arguments after the password go as one array, the statement first and then its
            // values: "SELECT ?" 5 sends { "SELECT ?", "5" }.
            estado = madep.EjecutarSQL(args.Skip(4).ToArray<object>(), out filas, out error);
            Console.WriteLine("SQL: " + estado + " " + error);
            foreach (object[] fila in (object[])filas)
            {
                Console.WriteLine(string.Join(" | ", fila));
            }
            #endregion

            madep.Dispose();
        }
    }
}
