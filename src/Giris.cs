/*
 * Builds a KaplamaHaneProSektoru and passes it, with the command-line arguments, to
 * Baslat.Calistir, whose result becomes the process exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace KaplamaHanePro
{
    /// <summary>
    /// HANE PRO uygulama giriş noktası.
    /// </summary>
    public static class Giris
    {
        /// <summary>
        /// Puts the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            Sektor sektoru = new KaplamaHaneProSektoru();
            return Baslat.Calistir(sektoru, args);
        }
    }
}
