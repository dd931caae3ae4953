using System.Runtime.InteropServices;
using KNmMadepBD;
using Xunit;

namespace KNmMadepBD.Tests
{
    public class KNmMadepTests
    {
        #region Sin servidor

        [Fact]
        public void LlamadaAntesDeSetAppserverFallaConCOMException()
        {
            KNmMadep madep = new KNmMadep();
            Assert.Throws<COMException>(() => madep.BuscarFechaServidor());
        }

        #endregion
    }
}
