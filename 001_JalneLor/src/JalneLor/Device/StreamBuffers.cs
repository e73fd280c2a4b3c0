using System;
using MathNet.Filtering;

namespace JalneLor.Device
{
    /// <summary>
    /// Filtrace ECG singálu z naší 12 bitové hodnoty
    /// </summary>
    class StreamBuffer
    {
        int size;                                                                               //Zvolená velikost bufferu
        double[] buffer;                                                                        // soubìžný buffer data z periferie
        double[] bufferContinuous;                                                              // kontinuální buffer pro vykreslování
         int bufferPos;
        /// <summary>
        /// Scales to about ±1. Example: 1024 becomes 0.5.
        /// </summary>
        const int MaxADC = 2047;                                                                // 12bitový ADC
        
        /// <summary>
        /// Default is a 0.1 Hz high-pass of order 1024. The second constructor replaces it with a
        /// band-pass.
        /// </summary>
        MathNet.Filtering.OnlineFilter filter = MathNet.Filtering.OnlineFilter.CreateHighpass(ImpulseResponse.Finite, BTDevice.SampleRate, 0.1, 1024);
        /// <summary>
        /// Pokud je true, vzorky procházejí filtrem
        /// </summary>
        bool filteringEnabled = true;
        public bool init = true;        
        DateTime bufferZeroCrossTime;
        public double sampleQuality;
        public StreamBuffer(int size, bool filtering = true)
        {
            this.size = size;                                                                      //Nastavím velikost bufferu
            buffer = new double[size];                                                             //Vytvoøím jednotlivé struktury bufferu
            bufferContinuous = new double[size];                                                   //soubìžný a kontinuální
            filteringEnabled = filtering;
        }
        public StreamBuffer(int size, double low, int high)
        {
            this.size = size;                                                                      //Nastavím velikost bufferu
            buffer = new double[size];                                                             //Vytvoøím jednotlivé struktury bufferu
            bufferContinuous = new double[size];                                                   //soubìžný a kontinuální
            filteringEnabled = true;
            filter = OnlineFilter.CreateBandpass(ImpulseResponse.Finite, BTDevice.SampleRate, low, high);
        }
        /// <summary>
        /// Pøídá vzorky do bufferu, vyplní buffer an inicializaèní hodnotu, kdy bufferZerocross init
        /// </summary>
        /// <param name="samples"></param>
        public void AddSamples(int[] samples)
        {
            
            // Shares the lock with GetBuffer, so a copy never sees a half-written lap.
            lock (buffer)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    // Only the low 16 bits of each sample count, sign-extended, before scaling.
                    buffer[bufferPos++] = (filteringEnabled) ? filter.ProcessSample((Int16)samples[i] / (double)MaxADC) : ((Int16)samples[i] / (double)MaxADC);
                    
                    if (bufferPos >= size)                                                                                                      // pokud jsem narazil na konec bufferu
                    {
                        bufferPos = 0;                                                                                                          // Resetuju pozici na zaèátek
                        // Milliseconds per sample over one full lap. Quality is its deviation from
                        // 1 ms. Example: 1000 samples in 1050 ms gives 1.05, so quality is 0.05.
                        var per = (DateTime.Now - bufferZeroCrossTime).TotalMilliseconds / (double)size;
                        sampleQuality = Math.Abs(1 - per);
                        bufferZeroCrossTime = DateTime.Now;
                    }
                }
                // After the first batch, the whole ring holds the first sample, so the display
                // starts flat instead of at zero. Timing also starts here.
                if (init)                                                                                                                       // preinicializovani
                {
                    for (int i = 0; i < size; i++)                                                                                              // Naplním buffer prvním vzorkem
                        buffer[i] = buffer[0];
                    init = false;
                    bufferZeroCrossTime = DateTime.Now;
                }
            }
        }
        /// <summary>
        /// Vrací si kontinuální signál pro zobrazení na obrazovce
        /// </summary>
        /// <returns></returns>
        public double[] GetBuffer()
        {
            lock (buffer)
            {
                // Unrolls the ring oldest-first: bufferPos..end, then 0..bufferPos. The same array
                // is returned each call and overwritten by the next.
                Array.Copy(buffer, bufferPos, bufferContinuous, 0, size - bufferPos);
                Array.Copy(buffer, 0, bufferContinuous, size - bufferPos, bufferPos);
            }
            return (bufferContinuous);
        }
        /// <summary>
        /// Vraci kvalitu vzorkovani, pokud se sample quality blizi 0, signal je dostatecne dobry. Pokud se priblizuje k jednicce, tak je zle vzorkovani
        /// </summary>
        public bool HasPoorQuality {get { return (sampleQuality > 0.05 ); } }
    }
}
