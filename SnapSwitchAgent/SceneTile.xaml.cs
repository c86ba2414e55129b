using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

#if WINDOWS_PHONE
using Microsoft.Phone.Controls;
#endif

namespace SnapSwitch
{
    public partial class SceneTile : TileControl
    {
        public SceneTile()
        {
            InitializeComponent();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var scene = DataContext as IsyScene;
            if (scene == null)
            {
                circle.Fill = null;
                fill1.Fill = lightBrush;
                fill2.Fill = lightBrush;
                fill3.Fill = lightBrush;
                fill1.Height = 22;
                fill2.Height = 22;
                fill3.Height = 22;
                slider1.Margin = default(Thickness);
                slider2.Margin = default(Thickness);
                slider3.Margin = default(Thickness);
            }
            else if (scene.IsOn)
            {
                circle.Fill = mediumBrush;
                fill1.Fill = lightBrush;
                fill2.Fill = lightBrush;
                fill3.Fill = lightBrush;

                // get the current level for each dimmer in the scene
                byte[] levels = new byte[3];
                for (int i = 0; i < levels.Length; i++)
                {
                    if (scene.Devices.Count > i)
                    {
                        var dimmer = scene.Devices[i] as IsyDimmer;
                        if (dimmer != null)
                            levels[i] = dimmer.OnLevel;
                        else if (scene.Devices[i].IsOn)
                            levels[i] = 255;
                    }
                }

                slider1.Margin = levels[0] < 128 ? new Thickness(0, 50 * (1 - ((double)levels[0] / 255) * 2), 0, 0) : new Thickness(0, 0, 0, 50 * (((double)levels[0] / 255) - .5) * 2);
                slider2.Margin = levels[1] < 128 ? new Thickness(0, 50 * (1 - ((double)levels[1] / 255) * 2), 0, 0) : new Thickness(0, 0, 0, 50 * (((double)levels[1] / 255) - .5) * 2);
                slider3.Margin = levels[2] < 128 ? new Thickness(0, 50 * (1 - ((double)levels[2] / 255) * 2), 0, 0) : new Thickness(0, 0, 0, 50 * (((double)levels[2] / 255) - .5) * 2);

                fill1.Height = Math.Max(0, Math.Min(53, 53 * (levels[0] - 15) / 225d));
                fill2.Height = Math.Max(0, Math.Min(53, 53 * (levels[1] - 15) / 225d));
                fill3.Height = Math.Max(0, Math.Min(53, 53 * (levels[2] - 15) / 225d));
            }
            else
            {
                circle.Fill = darkBrush;
                fill1.Fill = null;
                fill2.Fill = null;
                fill3.Fill = null;

                slider1.Margin = new Thickness(0, 50, 0, 0);
                slider2.Margin = new Thickness(0, 50, 0, 0);
                slider3.Margin = new Thickness(0, 50, 0, 0);
            }

            int deviceCount = scene == null ? 3 : scene.Devices.Count;
            dimmer3.Visibility = deviceCount == 2 || deviceCount == 1 ? Visibility.Collapsed : Visibility.Visible;
            dimmer2.Visibility = deviceCount == 1 ? Visibility.Collapsed : Visibility.Visible;

            return base.MeasureOverride(availableSize);
        }
    }
}
