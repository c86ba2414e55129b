/*
 * Turns commands from the page's dimmer control into node commands sent through the NodePage
 * helpers. It also copies the node's OnLevel back into that control whenever the node reports a
 * change. Stopping a fade sends its own command, then asks the controller for a fresh node state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using SnapSwitch.Controls;
namespace SnapSwitch
{
	public partial class DimmerPage : NodePage
	{
		public DimmerPage()
		{
			InitializeComponent();
			dimmerControl.Command += dimmerControl_Command;
		}

		private void dimmerControl_Command(object sender, DimmerCommandEventArgs e)
		{
			string command = null, parameter = null;

			// Most cases pick one of two command strings by whether OnLevel is above zero. Only
			// the OnLevel case passes the level as a parameter: a level of 128 sends DON with
			// "128".
			switch (e.Command) {
			case DimmerCommand.OnOff:
				command = e.OnLevel > 0 ? "DON" : "DOF";
				break;
			case DimmerCommand.FastOnOff:
				command = e.OnLevel > 0 ? "DFON" : "DFOF";
				break;
			case DimmerCommand.BrightDim:
				command = e.OnLevel > 0 ? "BRT" : "DIM";
				break;
			case DimmerCommand.OnLevel:
				command = "DON";
				parameter = e.OnLevel.ToString();
				break;
			case DimmerCommand.StartFade:
				command = "BMAN";
				parameter = e.OnLevel > 0 ? "1" : "0";
				break;
			case DimmerCommand.StopFade:
				// Returns early because StopFade does its own sends; the refresh inside it is not
				// awaited.
				StopFade();
				return;
			}

			if (command != null)
			{
				if (parameter != null)
					SendNodeCommand("cmd", command, parameter);
				else
					SendNodeCommand("cmd", command);
			}
		}

		private async void StopFade()
		{
			var controller = App.Current.Controller;
			// Stop fade
			await controller.SendNodeCommandAsync(Node, "cmd", "SMAN");
			// Refresh node
			controller.UpdateNodeAsync(Node, true);
		}

		protected override void HandleNodePropertyChanged(object sender,
			System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == null || e.PropertyName == "OnLevel")
			{
				// Update switch control state
				dimmerControl.OnLevel = ((IsyDimmer)Node).OnLevel;
			}

			base.HandleNodePropertyChanged(sender, e);
		}

	}
}
