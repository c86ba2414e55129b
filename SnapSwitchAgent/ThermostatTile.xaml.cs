/*
 * Shows a thermostat's temperature and setpoints on a tile. The text and panel visibility are
 * refreshed from the DataContext on each measure pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SnapSwitch
{
    public partial class ThermostatTile : TileControl
    {
        public ThermostatTile()
        {
            InitializeComponent();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            IsyThermostat thermostat = this.DataContext as IsyThermostat;

            // A missing DataContext, or one that is not an IsyThermostat, hides all three parts.
            if (thermostat == null)
            {
                temperatureText.Visibility = Visibility.Collapsed;
                heatPanel.Visibility = Visibility.Collapsed;
                coolPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                temperatureText.Visibility = Visibility.Visible;
                // The value has already been halved by the thermostat's status parsing.
                temperatureText.Text = thermostat.Temperature.ToString() + "°";

                // A setpoint that failed to parse is null, so its panel is collapsed instead of
                // showing an empty value.
                if (thermostat.HeatSetpoint != null)
                {
                    heatPanel.Visibility = Visibility.Visible;
                    heatText.Text = thermostat.HeatSetpoint.ToString() + "°";
                }
                else
                {
                    heatPanel.Visibility = Visibility.Collapsed;
                }
                if (thermostat.CoolSetpoint != null)
                {
                    coolPanel.Visibility = Visibility.Visible;
                    coolText.Text = thermostat.CoolSetpoint.ToString() + "°";
                }
                else
                {
                    coolPanel.Visibility = Visibility.Collapsed;
                }
            }

            return base.MeasureOverride(availableSize);
        }
    }
}
