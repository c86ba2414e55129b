/*
 * Drives a scene node with either an on/off switch or a dimmer control, chosen by whether the
 * scene is dimmable. Most commands go to the scene itself. A level is instead sent to each dimmer
 * in the scene, one at a time. While per-device sends or refreshes run, a shared flag stops the
 * scene's changing OnLevel from reaching the controls; the dimmer is then set once afterwards. The
 * device list also lets the user open a device's page or toggle it in place.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using SnapSwitch.Controls;

namespace SnapSwitch
{
	public partial class ScenePage : NodePage
	{
		public ScenePage()
		{
			InitializeComponent();
		}

		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);
			// Is scene dimmable?
			string isDimmableString = NavigationContext.QueryString["dimmable"];
			// The query string sets the layout before node data arrives. Only the exact text
			// "True" counts as dimmable, and the IsDimmable branch of HandleNodePropertyChanged
			// resets the layout later.
			SetIsDimmableVisibilities(isDimmableString == Boolean.TrueString);
		}

		private void switchControl_Command(object sender, SwitchCommandEventArgs e)
		{
			SendNodeCommand("cmd", e.On ? "DON" : "DOF");
		}

		private void dimmerControl_Command(object sender, DimmerCommandEventArgs e)
		{
			string command = null, parameter = null;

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
				// Unlike DimmerPage, a level is not sent to the scene but to each dimmer in it,
				// through SetOnLevel.
				SetOnLevel(e.OnLevel);
				return;
			case DimmerCommand.StartFade:
				command = "BMAN";
				parameter = e.OnLevel > 0 ? "1" : "0";
				break;
			case DimmerCommand.StopFade:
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

		private async void SetOnLevel(byte onLevel)
		{
			var controller = App.Current.Controller;
			// The flag keeps the scene's OnLevel, which shifts as each device responds, out of the
			// controls during the loop. The loop stops at the first failed send, so later dimmers
			// keep their old level.
			suppressOnLevelUpdates = true;
			foreach (IsyDevice device in ((IsyScene)Node).Devices) {
				if (device is IsyDimmer) {
					bool result = await controller.SendNodeCommandAsync(device,
						"cmd", "DON", onLevel.ToString());
					// Remote command failed
					if (!result)
						break;
				}
			}
			suppressOnLevelUpdates = false;
		}

		private async void StopFade()
		{
			var controller = App.Current.Controller;
			// Stop fade
			await controller.SendNodeCommandAsync(Node, "cmd", "SMAN");
			// Hack: Force query
			await UpdateLinkedNodesAsync(true);
		}

		private bool suppressOnLevelUpdates;

		protected override async System.Threading.Tasks.Task UpdateLinkedNodesAsync(bool queryDeviceFirst)
		{
			var controller = App.Current.Controller;
			suppressOnLevelUpdates = true;
			foreach (IsyDevice device in ((IsyScene)Node).Devices) {
				// Devices are refreshed in order and stop at the first failure. After the loop the
				// dimmer is set once from the scene's OnLevel, because updates during the loop
				// were suppressed.
				bool result = await controller.UpdateNodeAsync(device, queryDeviceFirst);
				// Remote command failed
				if (!result)
					break;
			}
			suppressOnLevelUpdates = false;
			dimmerControl.OnLevel = ((IsyScene)Node).OnLevel;
		}

		protected override void HandleNodePropertyChanged(object sender,
			System.ComponentModel.PropertyChangedEventArgs e)
		{
			var scene = (IsyScene)Node;
			if (e.PropertyName == null || e.PropertyName == "OnLevel")
			{
				// Do not update during individual device updates
				if (!suppressOnLevelUpdates) {
					// Update onlevel
					var onLevel = scene.OnLevel;
					// Update dimmer control state
					dimmerControl.OnLevel = onLevel;
					// Update switch control state
					switchControl.IsOn = onLevel > 0;
				}
			}

			if (e.PropertyName == null || e.PropertyName == "IsDimmable")
			{
				SetIsDimmableVisibilities(scene.IsDimmable);
			}

			base.HandleNodePropertyChanged(sender, e);
		}

		private void SetIsDimmableVisibilities(bool isDimmable)
		{
			// Exactly one of the two controls is visible at a time.
			switchControl.Visibility = isDimmable ? Visibility.Collapsed : Visibility.Visible;
			dimmerControl.Visibility = isDimmable ? Visibility.Visible : Visibility.Collapsed;
		}

		// Select nothing
		private void devicesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			((ListBox)sender).SelectedItem = null;
		}

		private void nodeTitle_Tap(object sender, GestureEventArgs e)
		{
			var node = ((FrameworkElement)sender).DataContext as IsyNode;
			Uri nodeUri = MainPage.GetNodePageUri(node);
			if (nodeUri != null)
				NavigationService.Navigate(nodeUri);
		}

		private void nodeStatus_Tap(object sender, GestureEventArgs e)
		{
			var node = ((FrameworkElement)sender).DataContext as IsyNode;
			// Only switches and scenes toggle, and sensor-actuators are excluded. The command is
			// the opposite of the node's current IsOn, and the send is not awaited. Setting
			// Handled stops the tap from bubbling further up.
			if (node is IsySwitch || node is IsyScene) {
				if (!(node is IsySensorActuator)) {
					var controller = App.Current.Controller;
					string command = node.IsOn ? "DOF" : "DON";
					controller.SendNodeCommandAsync(node, "cmd", command);
					e.Handled = true;
				}
			}
		}
	}
}
