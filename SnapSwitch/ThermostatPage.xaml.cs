/*
 * The thermostat page is built on the shared NodePage base: its buttons send BRT and DIM commands,
 * and a list picker over the fixed AllModes list sets the climate mode. Picking a mode sends a
 * CLIMD set command and then refreshes the node from the device. A change notification for all
 * properties puts the picker back on the node's current mode. Loading forces a refresh when the
 * connection settings ask to always query thermostats.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Threading.Tasks;

namespace SnapSwitch
{
    public partial class ThermostatPage : NodePage
    {
        public ThermostatPage()
        {
            this.InitializeComponent();
            this.modeListPicker.SelectionChanged += this.modeListPicker_SelectionChanged;
        }

        protected override void HandleNodePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so the picker is synced then; the
            // SelectionChanged this raises sends nothing, because SetThermostatMode skips a mode
            // equal to the node's.
            if (e.PropertyName == null)
            {
                this.modeListPicker.SelectedItem = ((IsyThermostat)this.Node).Mode;
            }
            base.HandleNodePropertyChanged(sender, e);
        }

        protected override async Task LoadNodeAsync(string address, bool refresh)
        {
            var connection = App.Current.Controller.ConnectionSettings;
            // Refresh is forced on when AlwaysQueryThermostat is set; otherwise the caller's flag
            // passes through unchanged.
            refresh |= (connection != null && connection.AlwaysQueryThermostat);

            await base.LoadNodeAsync(this.NodeAddress, refresh);
        }

        private void upButton_Click(object sender, RoutedEventArgs e)
        {
            this.SendNodeCommand("cmd", "BRT");
        }

        private void downButton_Click(object sender, RoutedEventArgs e)
        {
            this.SendNodeCommand("cmd", "DIM");
        }

        public System.Collections.Generic.ICollection<IsyThermostat.ThermostatMode> AllModes
        {
            // Builds a new array on each read, holding the nine modes the picker can choose from.
            get { return new IsyThermostat.ThermostatMode[]
            {
                IsyThermostat.ThermostatMode.Off,
                IsyThermostat.ThermostatMode.Heat,
                IsyThermostat.ThermostatMode.Cool,
                IsyThermostat.ThermostatMode.Auto,
                IsyThermostat.ThermostatMode.Fan,
                IsyThermostat.ThermostatMode.FanAuto,
                IsyThermostat.ThermostatMode.ProgramAuto,
                IsyThermostat.ThermostatMode.ProgramHeat,
                IsyThermostat.ThermostatMode.ProgramCool,
            };
            }
        }

        private async void modeListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first added item is used; a selection cleared to nothing adds no items and
            // sends no command.
            if (e.AddedItems.Count > 0)
            {
                await this.SetThermostatMode((IsyThermostat.ThermostatMode)e.AddedItems[0]);
            }
        }

        private async Task SetThermostatMode(IsyThermostat.ThermostatMode mode)
        {
            var thermostat = this.Node as IsyThermostat;
            // Skipping a mode the node already has stops picker updates made in code from sending
            // the command again.
            if (thermostat != null && mode != thermostat.Mode)
            {
                var controller = App.Current.Controller;
                // The mode's integer value is the CLIMD argument, and the refresh brings the
                // node's Mode back in line with the controller. The picker then shows that mode,
                // so a rejected or failed command does not leave it on one never applied.
                await controller.SendNodeCommandAsync(thermostat, "set", "CLIMD", ((int)mode).ToString());
                await controller.UpdateNodeAsync(thermostat, queryDeviceFirst: true);
                this.modeListPicker.SelectedItem = thermostat.Mode;
            }
        }
    }
}
