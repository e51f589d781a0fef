/*
 * Plain base of the scale event sinks, mirroring IScale's two delegate signatures.
 */
namespace PlusDotNetDependencies.Scales
{
    public interface IScaleEvent
    {
        void WeightChanged(double weight, bool isStable);

        void StatusChanged(string status);
    }
}
