/*
 * Builds a 4-by-7 grid of image buttons, lets the user attach a PNG symbol to any of them and pick
 * one background picture, then exports one BMP per visible cell. On export the background is
 * scaled to 7 columns by a row count taken from the slider and cut into 312x402 tiles. Each tile
 * gets its button's symbol drawn on top when one was chosen. The tiles are saved as numbered files
 * in a timestamped folder, which is then opened. The imgs array links grid creation, symbol
 * picking and export, so Window_Loaded must fill it before any click handler reads it.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FaceTextureChanger
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both arrays have 28 slots for the 4 rows of 7 buttons, and a cell's slot is
        /// row*7+column, the same index export uses to name its file.
        /// </summary>
        Button[] btns = new Button[28];
        Image[] imgs = new Image[28];
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 7; j++)
                {
                    int index = i * 7 + j;
                    // Fill stretches a chosen symbol over the whole 104x134 button, ignoring its
                    // aspect ratio.
                    imgs[index] = new Image() { Stretch = Stretch.Fill };
                    // Buttons are placed by margin offsets inside the grid, so row 1, column 2
                    // sits at (208, 134).
                    btns[index] = new Button() {
                        Width = 104, Height = 134,
                        Content = imgs[index],
                        Background = Brushes.Transparent,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(j*104, i*134, 0, 0)
                    };
                    btns[index].Click += GridButton_Click;
                    gdButtonBox.Children.Add(btns[index]);
                }
            }
            // Setting the slider raises sdVerticalCount_ValueChanged, so with value 2 the grid is
            // sized to show 3 rows.
            sdVerticalCount.Value = 2;
        }

        private void GridButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog op = new OpenFileDialog()
            {
                Title = "캐릭터 심볼 선택하기",
                InitialDirectory = $"{Environment.CurrentDirectory}\\symbols",
                DefaultExt = ".png",
                Filter = "PNG Files (*.png)|*.png"
            };
            // The picked file goes into the Image held by the clicked button, so that button's
            // cell remembers the symbol.
            if (op.ShowDialog() == true) {
                ((sender as Button).Content as Image).Source = new BitmapImage(new Uri(op.FileName));
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog op = new OpenFileDialog()
            {
                Title = "배경 이미지 선택하기",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Filter = "PNG or JPG|*.png;*.jpg;*.jpeg;*.bmp"
            };
            if (op.ShowDialog() == true)
            {
                igBackground.Source = new BitmapImage(new Uri(op.FileName));
            }
        }

        private BitmapFrame CreateResizedImage(ImageSource source, int width, int height, int margin)
        {
            // The margin is removed from both sides, so a width of 2184 with margin 10 gives a
            // 2164-wide rect starting at 10. Callers here pass 0, so the image fills the whole
            // target.
            var rect = new Rect(margin, margin, width - margin * 2, height - margin * 2);

            var group = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);
            group.Children.Add(new ImageDrawing(source, rect));

            var drawingVisual = new DrawingVisual();
            using (var drawingContext = drawingVisual.RenderOpen())
                drawingContext.DrawDrawing(group);

            // At 96 DPI pixel size equals device-independent size, which keeps the later pixel
            // crops aligned with the requested width and height.
            var resizedImage = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
            resizedImage.Render(drawingVisual);
            return BitmapFrame.Create(resizedImage);
        }

        public BitmapSource OverlapImage(BitmapSource image1, ImageSource image2)
        {
            var drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                dc.DrawImage(image1, new Rect(0, 0, image1.Width, image1.Height));
                // The second image is drawn at its own size from the top-left corner, not scaled
                // to the tile, while the output keeps image1's pixel size and DPI.
                dc.DrawImage(image2, new Rect(0, 0, image2.Width, image2.Height));
            }
            RenderTargetBitmap newImage = new RenderTargetBitmap(image1.PixelWidth, image1.PixelHeight, image1.DpiX, image1.DpiY, PixelFormats.Default);
            newImage.Render(drawingVisual);
            return newImage;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            (sender as Button).IsEnabled = false;
            // The timestamp has one-second precision, so two exports within the same second would
            // write to the same folder.
            string folder = $"{Environment.CurrentDirectory}\\FaceTexture_{DateTime.Now.ToString("yyyyMMddHHmmss")}";
            try
            { 
                // A slider value v gives 5 - v rows, so 2 yields 3 rows and 21 files.
                int verticalCount = 5 - (int)sdVerticalCount.Value;
            
                var resizedBackground = CreateResizedImage(igBackground.Source, 312*7, 402*verticalCount, 0).Clone();
                Directory.CreateDirectory(folder);
                for (int i = 0; i < verticalCount; i++)
                {
                    for (int j = 0; j < 7; j++)
                    {
                        int index = i * 7 + j;
                        // The tile for row i and column j is cut at (j*312, i*402), so index 8
                        // (row 1, column 1) starts at (312, 402).
                        var currentFrame = BitmapFrame.Create(new CroppedBitmap(resizedBackground, new Int32Rect(j * 312, i * 402, 312, 402)));
                        if (imgs[index].Source != null) currentFrame = BitmapFrame.Create(OverlapImage(currentFrame, imgs[index].Source));

                        BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                        encoder.Frames.Add(currentFrame);
                        // Names are index+1 padded to three digits, so index 8 is written as
                        // 009.bmp.
                        using (FileStream stream = new FileStream($"{folder}\\{(index + 1).ToString().PadLeft(3, '0')}.bmp", FileMode.Create))
                        {
                            encoder.Save(stream);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Any failure skips the message and folder opening, while finally still re-enables
                // the button.
                return;
            }
            finally
            {
                (sender as Button).IsEnabled = true;
            }
            MessageBox.Show("캐릭터 이미지 작업을 완료했습니다.\n문서의 검은사막 폴더로 가셔서 이미지를 교체해 주세요.\n\n확인을 누르면 결과가 저장된 폴더가 열립니다.");
            Process.Start(folder);
        }

        private void sdVerticalCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged while the XAML is loading, before the grid exists,
            // hence the null check.
            if (gdButtonBox == null) return;

            lbVerticalCount.Content = 5 - (int)(sender as Slider).Value;
            // Each row is 134 pixels tall, so rows beyond the export count are hidden.
            gdButtonBox.Height = (5 - (int)(sender as Slider).Value) *134;
        }
    }
}
