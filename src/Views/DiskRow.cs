/*
 * A display row for the disk analysis tree that turns a name, size, share and advice into text,
 * bar width and brushes.
 */
using System;
using System.Windows.Media;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>One row of the disk analysis tree: a file or folder with its size and review cue.</summary>
    public class DiskRow
    {
        public string Name { get; set; }
        public string Subtitle { get; set; }
        public long Size { get; set; }
        public double Share { get; set; }
        public ImageSource? Icon { get; set; }
        public DiskAdvice.Verdict Advice { get; set; }
        public DiskNode? Node;

        public string SizeText => Format.Bytes(Size);
        /// <summary>
        /// Nonzero shares below 0.1% show as "&lt;0,1%" instead of rounding to zero. For example,
        /// 0.25 gives 25.0 with the current culture's separator.
        /// </summary>
        public string ShareText => Share > 0 && Share < 0.001 ? "<0,1%" : (Share * 100).ToString("0.0") + "%";
        /// <summary>
        /// Bars scale to 150 at a full share, with a minimum of 3 for any nonzero share. For
        /// example, 0.01 gives 3 and 0.5 gives 75.
        /// </summary>
        public double BarWidth => Math.Max(Share > 0 ? 3 : 0, 150 * Share);
        public SolidColorBrush BarBrush => Share > 0.4 ? Theme.Orange : Theme.Accent;
        public string AdviceText => "● " + Advice.Text;
        public string AdviceDetail => Advice.Detail;

        public SolidColorBrush AdviceBrush => Advice.Level switch
        {
            AdviceLevel.Safe => Theme.Green,
            AdviceLevel.Review => Theme.Orange,
            AdviceLevel.Keep => Theme.Red,
            AdviceLevel.Apps => Theme.Accent,
            _ => Theme.TextSecondary
        };
    }
}
