/*
 * Lets the user mark a rectangular crop region on an image by dragging four corner buttons on a
 * canvas, with the area outside the region shaded. A press sets that corner's flag. While the flag
 * is set, the corner's move handler clamps the corner against the canvas edges and the opposite
 * corners. It then moves the two neighbouring corners to share its x or y so the four stay a
 * rectangle, and calls UpdateMask to resize the grid margins.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ChatFlowUI;

namespace ChatFlow
{
    /// <summary>
    /// Interaction logic for CropWindow.xaml
    /// </summary>
    public partial class CropWindow : ChatFlowWindow
    {
        /// <summary>
        /// Each press sets only its own corner's flag and elMouseUp clears all four, so a move
        /// handler acts only between its corner's press and the next release or window leave.
        /// </summary>
        private bool blMouseDown;
        private bool brMouseDown;
        private bool trMouseDown;
        private bool tlMouseDown;

        /// <summary>
        /// Uri(string) needs an absolute path here. Corner placement waits for Loaded because
        /// ActualWidth and ActualHeight are zero before layout.
        /// </summary>
        public CropWindow(string filePath)
        {
            InitializeComponent();
            topLeft.PreviewMouseDown += new MouseButtonEventHandler(topLeft_MouseDown);
            topLeft.PreviewMouseMove += new MouseEventHandler(topLeft_MouseMove);
            topLeft.PreviewMouseUp += new MouseButtonEventHandler(elMouseUp);
            topRight.PreviewMouseDown += new MouseButtonEventHandler(topRight_PreviewMouseDown);
            topRight.PreviewMouseMove += new MouseEventHandler(topRight_PreviewMouseMove);
            topRight.PreviewMouseUp += new MouseButtonEventHandler(elMouseUp);
            bottomRight.PreviewMouseDown += new MouseButtonEventHandler(bottomRight_PreviewMouseDown);
            bottomRight.PreviewMouseMove += new MouseEventHandler(bottomRight_PreviewMouseMove);
            bottomRight.PreviewMouseUp += new MouseButtonEventHandler(elMouseUp);
            bottomLeft.PreviewMouseDown += new MouseButtonEventHandler(bottomLeft_PreviewMouseDown);
            bottomLeft.PreviewMouseMove += new MouseEventHandler(bottomLeft_PreviewMouseMove);
            bottomLeft.PreviewMouseUp += new MouseButtonEventHandler(elMouseUp);
            this.MouseLeave += new MouseEventHandler(CropWindow_MouseLeave);
            this.Loaded += new RoutedEventHandler(CropWindow_Loaded);

            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(filePath);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            CropImage.Source = bi;
        }

        /// <summary>
        /// Places the corners at the image's corners and sizes the canvas to the image, since every
        /// clamp reads the canvas size. Example: a 400-wide image with 20-pixel corners puts
        /// topRight's left at 380.
        /// </summary>
        void CropWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Canvas.SetLeft(topLeft, 0);
            Canvas.SetTop(topLeft, 0);
            Canvas.SetLeft(bottomLeft, 0);
            Canvas.SetTop(bottomLeft, CropImage.ActualHeight - bottomLeft.Width);
            Canvas.SetLeft(topRight, CropImage.ActualWidth - topRight.Width);
            Canvas.SetTop(topRight, 0);
            Canvas.SetLeft(bottomRight, CropImage.ActualWidth - bottomRight.Width);
            Canvas.SetTop(bottomRight, CropImage.ActualHeight - bottomRight.Height);
            canv.Width = CropImage.ActualWidth;
            canv.Height = CropImage.ActualHeight;

            UpdateMask();
        }

        /// <summary>
        /// Turns corner positions into mask margins. The top row and left column are topRight's top
        /// and topLeft's left. The right column and bottom row are the canvas space left past
        /// topRight's and bottomRight's far edges, e.g. a canvas 400 wide with topRight at 300 and
        /// 20 wide gives 80. An exception while assigning is swallowed, and earlier assignments
        /// stay applied.
        /// </summary>
        void UpdateMask()
        {
            try
            {
                TopRow.Height = new GridLength(GetTop(topRight));
                RightColumn.Width = new GridLength(canv.ActualWidth - GetLeft(topRight) - topRight.Width);
                LeftColumn.Width = new GridLength(GetLeft(topLeft));
                BottomRow.Height = new GridLength(canv.ActualHeight - GetTop(bottomRight) - bottomRight.Height);
            }
            catch
            {
            }
        }

        void CropWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            elMouseUp(sender, null);
        }

        /// <summary>
        /// Centres the corner on the pointer. Horizontally it is held between the canvas's left
        /// edge and one corner-width left of bottomRight; vertically, between just below topLeft
        /// and the canvas bottom. Example: with 20-pixel corners and bottomRight at 300, a pointer
        /// at x 295 gives left 280.
        /// </summary>
        void bottomLeft_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            //if not blMouseDown, exit
            if (!blMouseDown)
                return;

            Point pos = new Point(e.GetPosition(canv).X, e.GetPosition(canv).Y);

            // PERFORM SOME CHECKS ON THE POSITION OF THE ELLIPSE
            if (pos.X - bottomLeft.Width / 2 <= 0)
                Canvas.SetLeft(bottomLeft, 0);
            else if (pos.X >= GetLeft(bottomRight) - bottomLeft.Width)
                Canvas.SetLeft(bottomLeft, GetLeft(bottomRight) - bottomLeft.Width);
            else
                Canvas.SetLeft(bottomLeft, pos.X - bottomLeft.Width / 2);

            Canvas.SetLeft(topLeft, Canvas.GetLeft(bottomLeft));


            // A pointer within half a corner plus one pixel of topLeft's bottom snaps this corner
            // directly beneath topLeft, so the two left corners never overlap.
            if (pos.Y - bottomLeft.Height / 2 <= 0 || pos.Y <= GetTop(topLeft) + topLeft.Height + bottomLeft.Height / 2 + 1)
                Canvas.SetTop(bottomLeft, GetTop(topLeft) + topLeft.Height);
            else if (pos.Y >= canv.ActualHeight - bottomLeft.Height)
                Canvas.SetTop(bottomLeft, canv.ActualHeight - bottomLeft.Height);
            else
                Canvas.SetTop(bottomLeft, pos.Y - bottomLeft.Height / 2);

            // bottomRight takes the same top so the bottom edge stays level.
            Canvas.SetTop(bottomRight, Canvas.GetTop(bottomLeft));
            UpdateMask();
        }

        /// <summary>
        /// Canvas.GetTop gives NaN for a button that was never positioned; returning 0 keeps the
        /// clamp and mask arithmetic numeric.
        /// </summary>
        private double GetTop(Button b)
        {
            double d = Canvas.GetTop(b);
            if (double.IsNaN(d))
                return 0;
            return d;
        }

        private double GetLeft(Button b)
        {
            double d = Canvas.GetLeft(b);
            if (double.IsNaN(d))
                return 0;
            return d;
        }

        void bottomLeft_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            blMouseDown = true;
        }

        void bottomRight_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            brMouseDown = true;
        }

        void topRight_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            trMouseDown = true;
        }

        void topLeft_MouseDown(object sender, MouseButtonEventArgs e)
        {
            tlMouseDown = true;
        }

        /// <summary>
        /// Shared by all four corners and the window's leave handler. It clears every flag and
        /// reads neither argument, so null is accepted.
        /// </summary>
        void elMouseUp(object sender, MouseButtonEventArgs e)
        {
            blMouseDown = false;
            brMouseDown = false;
            trMouseDown = false;
            tlMouseDown = false;
        }

        /// <summary>
        /// Mirrors the bottom-left drag. The corner is held inside the canvas's right edge, and a
        /// pointer within half a corner of bottomLeft's right edge puts it one pixel past that
        /// edge, e.g. bottomLeft at 100 with all corners 20 wide and a pointer at x 125 gives left
        /// 121.
        /// </summary>
        void bottomRight_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!brMouseDown)
                return;

            Point pos = new Point(e.GetPosition(canv).X, e.GetPosition(canv).Y);

            // PERFORM SOME CHECKS ON THE POSITION OF THE ELLIPSE
            if (pos.X >= canv.ActualWidth - bottomRight.Width)
                Canvas.SetLeft(bottomRight, canv.ActualWidth - bottomRight.Width);
            else if (pos.X <= GetLeft(bottomLeft) + bottomLeft.Width + bottomRight.Width / 2)
                Canvas.SetLeft(bottomRight, GetLeft(bottomLeft) + bottomLeft.Width + 1);
            else
                Canvas.SetLeft(bottomRight, pos.X - bottomRight.Width / 2);

            Canvas.SetLeft(topRight, Canvas.GetLeft(bottomRight));


            if (pos.Y - bottomRight.Height / 2 <= 0 || pos.Y <= GetTop(topLeft) + topLeft.Height + bottomRight.Height / 2 + 1)
                Canvas.SetTop(bottomRight, GetTop(topLeft) + topLeft.Height);
            else if (pos.Y >= canv.ActualHeight - bottomRight.Height)
                Canvas.SetTop(bottomRight, canv.ActualHeight - bottomRight.Height);
            else
                Canvas.SetTop(bottomRight, pos.Y - bottomRight.Height / 2);

            // bottomLeft takes the same top, keeping the bottom edge level.
            Canvas.SetTop(bottomLeft, Canvas.GetTop(bottomRight));
            UpdateMask();
        }

        /// <summary>
        /// Horizontally bounded by the canvas's right edge and one pixel past topLeft's right edge;
        /// vertically by the canvas top and one pixel above bottomRight's top. bottomRight and
        /// topLeft then follow its left and top.
        /// </summary>
        void topRight_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!trMouseDown)
                return;

            Point pos = new Point(e.GetPosition(canv).X, e.GetPosition(canv).Y);

            // PERFORM SOME CHECKS ON THE POSITION OF THE ELLIPSE
            if (pos.X >= canv.ActualWidth - topRight.Width)
                Canvas.SetLeft(topRight, canv.ActualWidth - topRight.Width);
            else if (pos.X <= GetLeft(topLeft) + topLeft.Width + topRight.Width / 2)
                Canvas.SetLeft(topRight, GetLeft(topLeft) + topLeft.Width + 1);
            else
                Canvas.SetLeft(topRight, pos.X - topRight.Width / 2);

            Canvas.SetLeft(bottomRight, Canvas.GetLeft(topRight));


            if (pos.Y - topRight.Height / 2 <= 0)
                Canvas.SetTop(topRight, 0);
            else if (pos.Y >= GetTop(bottomRight) - topRight.Height / 2 - 1)
                Canvas.SetTop(topRight, GetTop(bottomRight) - topRight.Height - 1);
            else
                Canvas.SetTop(topRight, pos.Y - topRight.Height / 2);
            Canvas.SetTop(topLeft, Canvas.GetTop(topRight));
            UpdateMask();
        }

        /// <summary>
        /// Horizontally bounded by the canvas's left edge and one corner-width short of topRight;
        /// vertically by the canvas top and directly above bottomLeft. bottomLeft and topRight then
        /// follow its left and top.
        /// </summary>
        void topLeft_MouseMove(object sender, MouseEventArgs e)
        {
            if (!tlMouseDown)
                return;

            Point pos = new Point(e.GetPosition(canv).X, e.GetPosition(canv).Y);

            // PERFORM SOME CHECKS ON THE POSITION OF THE ELLIPSE
            if (pos.X - topLeft.Width / 2 <= 0)
                Canvas.SetLeft(topLeft, 0);
            else if (pos.X >= GetLeft(topRight) - topLeft.Width)
                Canvas.SetLeft(topLeft, GetLeft(topRight) - topLeft.Width);
            else
                Canvas.SetLeft(topLeft, pos.X - topLeft.Width / 2);

            Canvas.SetLeft(bottomLeft, Canvas.GetLeft(topLeft));


            if (pos.Y - topLeft.Height / 2 <= 0)
                Canvas.SetTop(topLeft, 0);
            else if (pos.Y >= GetTop(bottomLeft) - bottomLeft.Height / 2)
                Canvas.SetTop(topLeft, GetTop(bottomLeft) - topLeft.Height);
            else
                Canvas.SetTop(topLeft, pos.Y - topLeft.Height / 2);

            Canvas.SetTop(topRight, Canvas.GetTop(topLeft));
            UpdateMask();
        }
    }
}
