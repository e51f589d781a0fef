/*
 * Scale driver contract: Start takes a COM port name, the zeroing and tare calls act on the scale,
 * and weight and status arrive as events.
 */
namespace PlusDotNetDependencies.Scales
{
    public delegate void WeightChangedHandler(double weight, bool isStable);

    public delegate void StatusChangedHandler(string status);

    public interface IScale
    {
        void Start(string comPortName);

        void SetZero();

        void Tare();

        void Dispose();

        void FireEvent(string param);

        event StatusChangedHandler StatusChanged;

        event WeightChangedHandler WeightChanged;

        void PlusTare();
    }
}
