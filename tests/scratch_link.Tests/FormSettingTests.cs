/*
 * Checks the FormSetting dialog. A preset outside the track bar's range is shown clamped, while
 * Cancel keeps the preset as ResultRssi; OK gives the bar's value. Each dialog runs modally on its
 * own thread, and the test acts in its Shown event.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace scratch_link.Tests
{
    public class FormSettingTests
    {
        /// <summary>
        /// The cases expect -120 to be raised to -100 and -20 to be lowered to -35, the two ends of
        /// the bar.
        /// </summary>
        [Theory]
        [InlineData(-120, -100)]
        [InlineData(-20, -35)]
        public void PresetOutsideTheRange_IsClamped_AndCancelKeepsIt(short preset, int shown)
        {
            int trackBarValue = 0;
            var form = ShowDialog(preset, (dialog, trackBar) =>
            {
                trackBarValue = trackBar.Value;
                ((Button)dialog.CancelButton).PerformClick();
            });

            Assert.Equal(shown, trackBarValue);
            Assert.Equal(preset, form.ResultRssi);
        }

        [Fact]
        public void Ok_GivesTheTrackBarValue()
        {
            var form = ShowDialog(-60, (dialog, trackBar) =>
            {
                trackBar.Value = -50;
                ((Button)dialog.AcceptButton).PerformClick();
            });

            Assert.Equal(-50, form.ResultRssi);
        }

        private static FormSetting ShowDialog(short preset, Action<FormSetting, TrackBar> whenShown)
        {
            FormSetting form = null;
            var thread = new Thread(() =>
            {
                form = new FormSetting { ResultRssi = preset };
                form.Shown += (sender, e) => whenShown(form, form.Controls.OfType<TrackBar>().Single());
                form.ShowDialog();
            });
            // WinForms dialogs need a single-threaded apartment; the 20-second Join fails the test
            // if the callback does not close the dialog.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(20)), "the dialog did not close");
            return form;
        }
    }
}
