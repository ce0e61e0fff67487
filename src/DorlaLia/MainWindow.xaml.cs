using System;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using Microsoft.Win32;

namespace DorlaLia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public static string FirmwareFilePath;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Select the firmware that needs to be make";
            openFileDialog.Filter = "bin files(*.bin)|*.bin";
            openFileDialog.FilterIndex = 1;
            openFileDialog.Multiselect = false;
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == true)
            {
                FirmwareFilePath = openFileDialog.FileName;
                FileNameTextBlock.Text = FirmwareFilePath;
                FileInfo fileInfo = new FileInfo(FirmwareFilePath);
                if (fileInfo != null && fileInfo.Exists)
                {
                    StatusTextBlock.Text = "waiting to start make";
                }
                else
                {
                    StatusTextBlock.Text = "Select the firmware that needs to be make";
                }
            }
        }

        private void EncryptingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null path makes FileInfo throw, and the catch turns that into the "select
                // first" message.
                FileInfo fileInfo = new FileInfo(FirmwareFilePath);
                if (fileInfo != null && fileInfo.Exists)
                {
                    // The work runs off the UI thread so the window stays responsive. All control
                    // updates go through the Dispatcher. The path is taken here, so an Open during the
                    // work can't change which file it makes, and Make stays off until the work ends.
                    string path = FirmwareFilePath;
                    EncryptingButton.IsEnabled = false;
                    Task task = new Task(() =>
                    {
                        Encrypting(path);
                    }
                    );
                    task.ContinueWith(t => Dispatcher.Invoke(new Action(() => { EncryptingButton.IsEnabled = true; })));
                    task.Start();


                }
                else
                {
                    FirmwareFilePath = null;
                    StatusTextBlock.Text = "Fail (file open failed)";
                }
            }
            catch
            {
                MessageBox.Show("Please select the firmware to be make first.", "error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void Encrypting(string path)
        {
            FileStream fileStream;
            try
            {
                fileStream = new FileStream(path, FileMode.Open);
            }
            catch
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    StatusTextBlock.Text = "Fail (file open failed)";
                })
                );
                return;
            }
            fileStream.Seek(0, SeekOrigin.Begin);
            byte[] fileContent = new byte[fileStream.Length];
            uint count = 0;
            int shownPercent = 0;
            Dispatcher.Invoke(new Action(() =>
            {
                StatusTextBlock.Text = "making...";
            })
            );
            fileStream.Read(fileContent, 0, (int)fileStream.Length);
            while (count < fileStream.Length)
            {
                // 求反 移位运算 加数 求反 移位运算
                fileContent[count] = (byte)~fileContent[count];
                // Both shifts act on the byte widened to int, and the cast keeps the low 8 bits,
                // so this is an 8-bit rotate. Every step is reversible, so undoing them in reverse
                // order restores the byte.
                fileContent[count] = (byte)(fileContent[count] >> 5 | fileContent[count] << 3);
                // The cast wraps the sum modulo 256; for example, 200 + 85 = 285 is stored as 29.
                fileContent[count] = (byte)(fileContent[count] + 85);
                fileContent[count] = (byte)~fileContent[count];
                fileContent[count] = (byte)(fileContent[count] << 3 | fileContent[count] >> 5);
                // The percentage comes from the byte index; count 50 of length 200 gives 25.
                int percent = (int)((count * 100) / fileStream.Length);
                // The bar is updated only after progress moves more than one point past shownPercent, which
                // keeps Dispatcher calls to about fifty. Invoke is synchronous, so shownPercent is already
                // set before the next check.
                if (percent > shownPercent + 1)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        PB.Value = percent;
                        shownPercent = percent;
                    })
                    );
                }
                count++;
            }
            // Reading moved the position to the end. Writing the same length from offset 0
            // overwrites the file without changing its size.
            fileStream.Seek(0, SeekOrigin.Begin);
            fileStream.Write(fileContent, 0, (int)fileStream.Length);
            fileStream.Close();
            Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
            // Only a file name is given, so the file keeps its folder. It fails when a file of
            // that name is already there; the made file then keeps its own name.
            try
            {
                computer.FileSystem.RenameFile(path, "Klipper for Talnevel.bin");
            }
            catch
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    StatusTextBlock.Text = "Fail (file rename failed, the original file has been overwritten)";
                    if (FirmwareFilePath == path) FirmwareFilePath = null;
                })
                );
                return;
            }
            Dispatcher.Invoke(new Action(() =>
            {
                PB.Value = 100;
                StatusTextBlock.Text = "success (the original file has been overwritten)";
                // The old path no longer exists after the rename, so Make needs a fresh Open,
                // unless another file was opened meanwhile.
                if (FirmwareFilePath == path) FirmwareFilePath = null;
            })
           );
        }
    }
}
