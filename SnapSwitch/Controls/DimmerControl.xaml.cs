using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Threading;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// Carries the command kind and its argument: a level from 0 to 255, or 1 for up and 0 for down
    /// on bright, dim and fade commands.
    /// </summary>
    public class DimmerCommandEventArgs : EventArgs
    {
        public DimmerCommandEventArgs(DimmerCommand command, byte onLevel)
        {
            Command = command;
            OnLevel = onLevel;
        }

        public DimmerCommand Command { get; private set; }
        public byte OnLevel { get; private set; }
    }

    /// <summary>
    /// Control with the on/off and dimmer button configuration used to control dimmer devices.
    /// </summary>
    public partial class DimmerControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The press has to last this long before a fade starts; shorter presses count as a single
        /// step.
        /// </summary>
        private const int FadeDelayMilliseconds = 250; //delay between press and start of fading
        /// <summary>
        /// Scales to the distance left, so fading up from the midpoint of a 255 maximum takes about
        /// 2125 ms.
        /// </summary>
        private const int FadeTimeMilliseconds = 4250; //fade from 0 to max over this time

        private Timer fadeTimer;
        private bool enableFadingUp; //indicates whether the brighten button is pressed at the moment
        private bool enableFadingDown; //the same as above, but for the Dim button
        private bool startedFading; //indicates whether the fading effect has been activated which happens a bit later

        Storyboard fadeStoryboard;
        DoubleAnimation sliderValueAnimation;

        bool isCompact;
        byte onLevel; //the state value from the ISY, in the range 0-255

        #region public stuff

        /// <summary>
        /// Initializes a new instance of the DimmerControl class.
        /// </summary>
        public DimmerControl()
        {
            InitializeComponent();

            // The timer is created disarmed; each press arms it for one shot with Change.
            fadeTimer = new Timer(fadeTimer_Callback);

            //initialize the fading animation (but don't start it yet)
            fadeStoryboard = new Storyboard();
            // HoldEnd keeps the slider at the end value after the fade finishes until StopFading
            // stops the storyboard.
            fadeStoryboard.FillBehavior = FillBehavior.HoldEnd;
            sliderValueAnimation = new DoubleAnimation();
            fadeStoryboard.Children.Add(sliderValueAnimation);
            Storyboard.SetTarget(sliderValueAnimation, slider);
            Storyboard.SetTargetProperty(sliderValueAnimation, new PropertyPath(Slider.ValueProperty));
        }

        /// <summary>
        /// Gets or sets whether the control should be displayed in compact mode.
        /// The compact mode consists of two on/off buttons side by side instead of the four 
        /// on/off/fast-on/fast-off buttons in the standard mode.
        /// </summary>
        public bool IsCompact
        {
            get { return isCompact; }
            set
            {
                isCompact = value;
                onButton.Visibility =  value ? Visibility.Collapsed : Visibility.Visible;
                offButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                onButtonCompact.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                offButtonCompact.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                dimPercentText.FontSize = value ? 32 : 40;
            }
        }
        
        /// <summary>
        /// Sets the ON level for the device. Setting this property also causes
        /// the slider to be updated to the new value.
        /// </summary>
        public byte OnLevel
        {
            get { return onLevel; }
            set
            {
                // PropertyChanged only fires on a real change, but the slider is always reset so
                // it drops any drag or animated value.
                if (value != onLevel)
                {
                    onLevel = value;
                    RaisePropertyChanged("OnLevel");
                }
                slider.Value = value;
            }
        }

        /// <summary>
        /// Fires when a dimmer device command has been issued.
        /// The available actions are: On/Off (fast and standard), set ON level,
        /// change the ON level using buttons (bright/dim) and fade.
        /// </summary>
        public event EventHandler<DimmerCommandEventArgs> Command;
        private void RaiseCommandEvent(DimmerCommand eventType, byte onLevel)
        {
            EventHandler<DimmerCommandEventArgs> handler = Command;
            if(handler != null)
            {
                handler(this, new DimmerCommandEventArgs(eventType, onLevel));
            }
        }

        #endregion

        #region private stuff

        //set of event handlers called in response to button/slider interaction
        #region buttons, slider handlers

        private void fastOnButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseCommandEvent(DimmerCommand.FastOnOff, 255);
        }

        private void onButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseCommandEvent(DimmerCommand.OnOff, 255);
        }

        private void offButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseCommandEvent(DimmerCommand.OnOff, 0);
        }

        private void fastOffButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseCommandEvent(DimmerCommand.FastOnOff, 0);
        }

        private void slider_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
        }

        //turn on the device at this level when interaction with the slider has finished
        private void slider_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // The slider value is a double, so it is rounded, and a level of 0 sends an off
            // command instead of OnLevel 0.
            byte roundedLevel = (byte)Math.Round(slider.Value);
            if(roundedLevel > 0)
                RaiseCommandEvent(DimmerCommand.OnLevel, roundedLevel);
            else
                RaiseCommandEvent(DimmerCommand.OnOff, 0);
        }

        //when pressing the brightness or dimness buttons, the level changes directly by the ISY instead of the 
        //slider being used to set the level (like in the previous two handlers). Also, holding the button longer
        //than FadeDelayMilliseconds causes the dimmer to start fading up or down until the button is released.
        //The mechanism for achieving this is as follows:
        //1. When the button is pressed, set up a timer for FadeDelayMilliseconds. Enable fading in either direction.
        //2. If the timer fires before the user releases the button, start playing the fading animation.
        //3. When the button is released, disable fading in either direction. If the animation is playing, stop it,
        //   and send a stop-fade command to the ISY. If the animation is not playing, send a command to change the
        //   brightness by one level in either direction.

        private void brightButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            enableFadingUp = true;
            // The period of Timeout.Infinite makes this a one-shot timer; a second press before it
            // fires pushes the due time back.
            fadeTimer.Change(FadeDelayMilliseconds, Timeout.Infinite);
        }

        private void brightButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            enableFadingUp = false;
            // startedFading is set on the UI thread when the fade starts, so a release before then
            // is a quick press.
            if(startedFading)
                StopFading(true);
            else //turned out to be a quick button press
                RaiseCommandEvent(DimmerCommand.BrightDim, 1);
        }

        private void dimButton_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            enableFadingDown = true;
            fadeTimer.Change(FadeDelayMilliseconds, Timeout.Infinite);
        }

        private void dimButton_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            enableFadingDown = false;
            if(startedFading)
                StopFading(false);
            else //turned out to be a quick button press
                RaiseCommandEvent(DimmerCommand.BrightDim, 0);
        }

        #endregion

        /// <summary>
        /// Runs on a thread-pool thread, so the slider and storyboard are only touched after
        /// marshalling to the dispatcher.
        /// </summary>
        private void fadeTimer_Callback(object state)
        {
            if(enableFadingUp || enableFadingDown)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // The flags are checked again on the UI thread because the button may have
                    // been released while the call was queued.
                    if(enableFadingUp)
                        StartFading(true);
                    else if(enableFadingDown)
                        StartFading(false);
                    });
            }
        }

        private void StartFading(bool up)
        {
            startedFading = true;
            RaiseCommandEvent(DimmerCommand.StartFade, up ? (byte)1 : (byte)0);
            sliderValueAnimation.From = slider.Value;
            sliderValueAnimation.To = up ? slider.Maximum : 0;
            sliderValueAnimation.BeginTime = TimeSpan.Zero;
            double distanceToGo = up ? slider.Maximum - slider.Value : slider.Value;
            // For example, a value of 51 of 255 fading down gives 4250 * 51 / 255 = 850 ms,
            // keeping the same rate for any start.
            sliderValueAnimation.Duration = TimeSpan.FromMilliseconds(FadeTimeMilliseconds * distanceToGo / slider.Maximum);
            fadeStoryboard.Begin();
        }

        private void StopFading(bool up)
        {
            // Stop resets the animated property, so the current value is captured first and
            // written back afterwards.
            double value = slider.Value;//currently stops at an invalid value, so read this before stopping the animation
            // The timer is disarmed so a pending callback cannot start a new fade after the
            // release.
            fadeTimer.Change(Timeout.Infinite, Timeout.Infinite);
            fadeStoryboard.Stop();
            startedFading = false;
            slider.Value = value;
            RaiseCommandEvent(DimmerCommand.StopFade, up ? (byte)1 : (byte)0);
        }

        #region INotifyPropertyChanged boilerplate

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                RaisePropertyChanged(handler, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="handler">The handler about to be called.</param>
        /// <param name="e">The event args to pass to the handler.</param>
        protected virtual void RaisePropertyChanged(PropertyChangedEventHandler handler, PropertyChangedEventArgs e)
        {
            handler(this, e);
        }

        #endregion

        #endregion
    }
}
