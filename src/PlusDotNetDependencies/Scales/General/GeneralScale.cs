/*
 * Exposes several scale types to COM through one class. Start disposes any previous scale, creates
 * the implementation chosen by ScaleType, forwards its StatusChanged and WeightChanged events to
 * this object's own events and opens it on the given port. The other methods pass straight through
 * to that scale, so Start must run first.
 */
using System.Runtime.InteropServices;
using PlusDotNetDependencies.Scales.Mahak;
using PlusDotNetDependencies.Scales.NewTackin;
using PlusDotNetDependencies.Scales.Sadr;
using PlusDotNetDependencies.Scales.Takin;

namespace PlusDotNetDependencies.Scales.General
{
    [Guid("C57D8023-6366-42AF-8C93-A9BC45A44F96")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IGeneralScaleEvent))]
    [ComVisible(true)]   
    public class GeneralScale: IGeneralScale
    {
        private IScale _scale;

        public event StatusChangedHandler StatusChanged;
        public event WeightChangedHandler WeightChanged;

        private void _scale_WeightChanged(double weight, bool isStable)
        {
            WeightChanged?.Invoke(weight, isStable);
        }

        private void _scale_StatusChanged(string status)
        {
            StatusChanged?.Invoke(status);
        }
        
        public void Start(ScaleType scaleType, string comPortName)
        {
            try
            {
                // Disposal errors from the old scale are swallowed, so a failing old scale does
                // not stop the new one from being created.
                _scale?.Dispose();
            }
            catch { }
            switch (scaleType)
            {
                case ScaleType.Takin:
                    _scale = new TakinScale();
                    break;
                case ScaleType.Sadr:
                    _scale = new SadrScale();
                    break;
                case ScaleType.NewTackin:
                    _scale = new NewTackinScale();
                    break;
                case ScaleType.Mahak:
                    _scale = new MahakIxvozaScale();
                    break;
            }

            _scale.StatusChanged += _scale_StatusChanged;
            _scale.WeightChanged += _scale_WeightChanged;
            _scale.Start(comPortName);
        }

        public void SetZero()
        {
            _scale.SetZero();
        }

        public void Tare()
        {
            _scale.Tare();
        }
              
        public void Dispose()
        {
            _scale?.Dispose();
        }

        /// <summary>
        /// The string is passed through unchanged; the Mahak scale acts only on "GetWeight".
        /// </summary>
        public void FireEvent(string param) // GetWeight
        {
            _scale.FireEvent(param);
        }

        public void PlusTare()
        {
            _scale.PlusTare();
        }
    }
}
