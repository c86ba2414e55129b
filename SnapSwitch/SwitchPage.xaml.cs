using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using SnapSwitch.Controls;



namespace SnapSwitch
{    
    public partial class SwitchPage : NodePage
    {
        public SwitchPage()
        {
            InitializeComponent();
        }               

        protected override void HandleNodePropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null || e.PropertyName == "IsOn" || e.PropertyName == "IsActuatorOn")
            {
                // Update switch control state; a sensor/actuator's toggle reflects its actuator
                IsySensorActuator sensorActuator = Node as IsySensorActuator;
                switchControl.IsOn = sensorActuator != null ? sensorActuator.IsActuatorOn : Node.IsOn;
            }

            base.HandleNodePropertyChanged(sender, e);
        }

        /// <summary>
        /// Handles the toggle's command by sending DON or DOF to the node, or to the actuator
        /// address when the node is a combined sensor/actuator.
        /// </summary>
        void switchControl_Command(object sender, SwitchCommandEventArgs e)
        {
            string cmd = e.On ? "DON" : "DOF";
            string address = Node.Address;

            IsySensorActuator sensorActuator = Node as IsySensorActuator;
            if (sensorActuator != null)
            {
                // HACK: if sensor/actuator node, on/off is determined by physical on/off.
                // Clicking does not change the state. To work around that, we send a command
                // opposite to the one being reported (e.g. if it's on, cmd = DOF)
                if (sensorActuator.Mode == SensorActuatorMode.Contact ||
                    sensorActuator.Mode == SensorActuatorMode.SensorOnly)
                {
                    // The toggle reflects the reported actuator state, so a request that matches
                    // it would resend the current state; return without sending.
                    if (sensorActuator.IsActuatorOn == e.On)
                    {
                        // no change: ignore
                        return;
                    }
                }
                else if (sensorActuator.Mode == SensorActuatorMode.ActuatorOnly)
                {
                    // HACK: clicking on it should be the same as pressing the separate button (which has special handling on the ISY)
                    cmd = "DON";
                }
                else if (sensorActuator.Mode == SensorActuatorMode.Leak)
                {
                    // Leak mode compares against IsOn rather than IsActuatorOn, so a click that
                    // matches the reported state sends nothing.
                    if (sensorActuator.IsOn == e.On)
                    {
                        // no change: ignore
                        return;
                    }
                    cmd = "DON"; // HACK: always turn alarm off, since it always controls it
                }

                // Commands for combined devices go to the actuator's address, while Node is still
                // passed so the controller can associate the request with the page's node.
                address = sensorActuator.ActuatorAddress;    
            }

            IsyController controller = App.Current.Controller;
            // The returned task is not awaited, so the handler returns at once and any failure is
            // not seen here.
            controller.SendNodeCommandAsync(address, Node, new string[] { "cmd", cmd });    // don't wait
        }
    }
}
