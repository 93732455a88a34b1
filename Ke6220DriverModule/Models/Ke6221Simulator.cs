/*
 * Simulator for the KI6221. It extends the shared simulator with waveform state, which lets
 * simulated AC settings be held between calls.
 */
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Models
{
    public class Ke6221Simulator : Ke622XSimulatorBase
    {
        #region Constructors and Destructors

        public Ke6221Simulator(Ke622XSettingsBase settings)
            : base(settings)
        {
            // Frequency and phase start at the shared defaults. The other waveform properties keep
            // their type defaults until something assigns them.
            Frequency = Ke622XSettingsBase.DefaultFrequency;
            Phase = Ke622XSettingsBase.DefaultPhase;
        }

        #endregion

        #region Public properties

        public double Frequency { get; set; }

        public SourceShape Function { get; set; }

        public double Offset { get; set; }

        public double Phase { get; set; }

        public SourceShape Shape { get; set; }

        public double WaveAmplitude { get; set; }

        #endregion
    }
}
