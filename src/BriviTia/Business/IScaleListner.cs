namespace BriviTia.Business
{
    public interface IScaleListner
    {
        void GetWeight();

        void SetZero();

        void Reset();

        void Calibrate();

        bool ClosePort();
    }
}
