/*
 * Simulator for the KI6220, relying entirely on the shared Ke622X simulator behaviour.
 */
namespace PrisaDex.Models
{
    public class Ke6220Simulator : Ke622XSimulatorBase
    {
        #region Constructors and Destructors

        public Ke6220Simulator(Ke6220Settings settings)
            : base(settings)
        {
        }

        #endregion
    }
}
