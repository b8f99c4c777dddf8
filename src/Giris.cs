using System;
using ALMERO.Arayuz;
using ALMERO.Veri;

namespace KaplamaHanePro
{
    /// <summary>
    /// HANE PRO uygulama giriş noktası.
    /// </summary>
    public static class Giris
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Sektor sektoru = new KaplamaHaneProSektoru();
            return Baslat.Calistir(sektoru, args);
        }
    }
}
