/*
 * Adapts a scale manager object to the IScale events. Start closes any previous listener, builds a
 * new manager on the given COM port with StopBits.One and Parity.None, and subscribes to its
 * CurrentScale property changes. Weight changes are forwarded with the manager's stability flag
 * and followed by a status update, while status-only changes raise just StatusChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using BriviTia;
using static BriviTia.Business.Scale;

namespace PlusDotNetDependencies.Scales.Takin
{
    [ComSourceInterfaces(typeof(ITackinScalesEvent))]
    [ComVisible(true)]
    [Guid("9E5E5FB2-219D-4ee7-AB27-E4DBED8E123F")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TakinScale : ITakinScale, IScale
    {
        private LandaroScaleManager _scaleManager;
        public event StatusChangedHandler StatusChanged;
        public event WeightChangedHandler WeightChanged;

        public void PlusTare()
        {
            // PlusTare zeroes the scale here instead of applying a tare.
            SetZero();
        }

        public void Start(string comPortName)
        {
            _scaleManager?.CloseListner();
            _scaleManager = new LandaroScaleManager(comPortName, true, 100, 6, 15, 0.005, 30, 0.01, System.IO.Ports.StopBits.One, System.IO.Ports.Parity.None, 115200, 8);
            _scaleManager.CurrentScale.PropertyChanged += CurrentScale_PropertyChanged;
        }

        public void SetZero()
        {
            _scaleManager.SetZero();
        }

        public void Tare()
        {
            _scaleManager.ApplyTare();
        }

        private void CurrentScale_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are matched against the enum members' string forms, so renaming a
            // NotificationProperties member changes which branch runs.
            if (e.PropertyName == NotificationProperties.Weight.ToString())
            {
                WeightChanged?.Invoke(_scaleManager.CurrentScale.Weight, _scaleManager.CurrentScale.WeightIsStable);
                StatusChanged?.Invoke(_scaleManager.CurrentScale.Status.ToString());
            }
            else if (e.PropertyName == NotificationProperties.Status.ToString())
            {
                StatusChanged?.Invoke(_scaleManager.CurrentScale.Status.ToString());
            }
        }

        public void Dispose()
        {
            _scaleManager.CloseListner();
        }

        public void FireEvent(string param)
        {
            // Raises a fixed weight of 10 and a test status without reading the scale.
            WeightChanged?.Invoke(10, true);
            StatusChanged?.Invoke("TestState");
        }
    }
}
