using System;
using System.Threading;
using System.Windows;

namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Jedna instancja programu: nazwany mutex zajmuje miejsce, a nazwane zdarzenie przekazuje
    /// pierwszej instancji prośbę drugiego uruchomienia o pokazanie okna.
    /// </summary>
    public static class JednaInstancjaOkna
    {
        private const string NazwaMutexu = @"Local\AnalizyBI.JednaInstancja";
        private const string NazwaZdarzenia = @"Local\AnalizyBI.PokazOkno";

        // Held for the life of the process; releasing it would let a second instance start.
        private static Mutex _mutex;
        private static EventWaitHandle _pokaz;

        /// <summary>True, gdy to pierwsza instancja programu.</summary>
        public static bool Zajmij()
        {
            _mutex = new Mutex(true, NazwaMutexu, out bool utworzono);
            return utworzono;
        }

        /// <summary>
        /// Prosi działającą instancję o pokazanie okna; false, gdy ta jeszcze nie nasłuchuje.
        /// </summary>
        public static bool PokazIstniejace()
        {
            if (!EventWaitHandle.TryOpenExisting(NazwaZdarzenia, out EventWaitHandle zdarzenie))
                return false;
            using (zdarzenie)
                return zdarzenie.Set();
        }

        /// <summary>
        /// Nasłuchuje próśb kolejnych uruchomień; <paramref name="pokaz"/> jest wywoływane na wątku UI.
        /// </summary>
        public static void Nasluchuj(Action pokaz)
        {
            _pokaz = new EventWaitHandle(false, EventResetMode.AutoReset, NazwaZdarzenia);
            var dispatcher = Application.Current.Dispatcher;
            new Thread(() =>
            {
                while (_pokaz.WaitOne())
                    dispatcher.BeginInvoke(pokaz);
            }) { IsBackground = true, Name = "JednaInstancjaOkna" }.Start();
        }
    }
}
