/*
 * Lets the driver currently in an iRacing session view, edit, upload and delete a profile and
 * picture stored on an HTTP server. SDK updater events set the connection, replay and driver state
 * through properties whose setters call UpdateStatus only when a value changes. UpdateStatus
 * enables or disables the form and either fetches the profile (ReadDriverData, then
 * DisplayDriverData) or clears it. The update button PUTs the form as JSON, replaces the server
 * picture with a crop of the visible pan/zoom area, and re-reads the profile. Panning and wheel
 * zoom move shared translate and scale transforms, clamped so the image always covers its border.
 */
using IRacing;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Vector = System.Windows.Vector;

namespace DriverInformation
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Driver IDs are appended straight to these bases, so driver 12345 reads its profile from
        /// profileBase + "12345" and its picture from pictureBase + "12345".
        /// </summary>
        private static readonly string serverBase = System.Configuration.ConfigurationManager.AppSettings["serverBase"];
        private static readonly string profileBase = serverBase + "/profiles/";
        private static readonly string pictureBase = serverBase + "/pictures/";

        private readonly IRacingSdkUpdater sdkUpdater;

        /// <summary>
        /// A null flag means no event has arrived yet; UpdateStatus tests "== true" and "== false",
        /// so null counts as neither connected nor in session.
        /// </summary>
        private bool? connected;
        private bool? replayPlaying;
        private int? driverId;
        private int? driverCarIdx;

        /// <summary>
        /// panStart is the mouse position in imageBorder coordinates when a drag begins; panOrigin
        /// is the translation at that moment, so each move is applied relative to the drag start.
        /// </summary>
        private Point panStart;
        private Point panOrigin;
        private readonly TranslateTransform translateTransform;
        private readonly ScaleTransform scaleTransform;
        /// <summary>
        /// Holds the most recently requested picture so Image_DownloadCompleted can display it once
        /// a remote download finishes.
        /// </summary>
        private BitmapImage image;

        public MainWindow()
        {
            // Initialize XAML.
            InitializeComponent();

            // Get image transforms.
            translateTransform = (TranslateTransform)((TransformGroup)imageBox.RenderTransform).Children.First(transform => transform is TranslateTransform);
            // Assumes imageBox's RenderTransform is a TransformGroup holding both a translate and
            // a scale transform; First throws if either is absent.
            scaleTransform = (ScaleTransform)((TransformGroup)imageBox.RenderTransform).Children.First(transform => transform is ScaleTransform);

            // Initialize data.
            ReplayPlaying = null;
            // The backing fields are already null, so these setters see no change and don't call
            // UpdateStatus; the explicit call below draws the initial state.
            Connected = null;
            DriverId = null;
            DriverCarIdx = null;
            DriverData = null;
            // With everything null this disables the form, clears the fields and shows the red
            // "Waiting for iRacing" status.
            UpdateStatus();

            // Start iRacing SDK updating.
            sdkUpdater = new IRacingSdkUpdater { TelemetryUpdateFrequency = 10.0 };
            sdkUpdater.Connected += SdkUpdater_Connected;
            sdkUpdater.Disconnected += SdkUpdater_Disconnected;
            sdkUpdater.SessionInfoUpdated += SdkUpdater_SessionInfoUpdated;
            sdkUpdater.TelemetryUpdated += SdkUpdater_TelemetryUpdated;
            // Started only after all handlers are attached, so no connect or session event can be
            // missed.
            sdkUpdater.Start();
        }

        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // Stop iRacing SDK updating.
            sdkUpdater.Stop();
        }

        private void SdkUpdater_TelemetryUpdated(object sender, IRacingSdkUpdater.TelemetryUpdatedEventArgs e)
        {
            // Set replay playing flag.
            ReplayPlaying = e.TelemetryInfo.IsReplayPlaying.Value;
        }

        private void SdkUpdater_SessionInfoUpdated(object sender, IRacingSdkUpdater.SessionInfoUpdatedEventArgs e)
        {
            // Set driver from session info.
            try
            {
                // A value that fails to parse becomes null, which keeps validDriver false in
                // UpdateStatus.
                DriverId = int.TryParse(e.SessionInfo["DriverInfo"]["DriverUserID"].Value, out int driverId) ? driverId : (int?)null;
                DriverCarIdx = int.TryParse(e.SessionInfo["DriverInfo"]["DriverCarIdx"].Value, out int driverCarIdx) ? driverCarIdx : (int?)null;
                // Picks the Drivers entry whose CarIdx equals the parsed DriverCarIdx; DriverName
                // has no setter logic, so it only shows on the next DisplayDriverData.
                DriverName = e.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", DriverCarIdx]["UserName"].Value;
            }
            catch (YamlQuery.YamlQueryException)
            {
                // Any failed query resets the driver, disabling the form through the setters.
                DriverId = null;
                DriverCarIdx = null;
                DriverName = string.Empty;
            }
        }

        private void SdkUpdater_Disconnected(object sender, EventArgs e)
        {
            // Set connection flag.
            Connected = false;
        }

        private void SdkUpdater_Connected(object sender, EventArgs e)
        {
            // Set connection flag.
            Connected = true;
        }

        /// <summary>
        /// Change-only setters stop repeated identical values from re-running UpdateStatus and
        /// re-fetching the profile; changing DriverId and DriverCarIdx together still calls
        /// UpdateStatus once per property.
        /// </summary>
        private bool? Connected
        {
            get => connected;
            set
            {
                if (Connected != value)
                {
                    connected = value;
                    UpdateStatus();
                }
            }
        }

        private bool? ReplayPlaying
        {
            get => replayPlaying;
            set
            {
                if (ReplayPlaying != value)
                {
                    replayPlaying = value;
                    UpdateStatus();
                }
            }
        }

        private int? DriverId
        {
            get => driverId;
            set
            {
                if (DriverId != value)
                {
                    driverId = value;
                    UpdateStatus();
                }
            }
        }

        private int? DriverCarIdx
        {
            get => driverCarIdx;
            set
            {
                if (DriverCarIdx != value)
                {
                    driverCarIdx = value;
                    UpdateStatus();
                }
            }
        }

        private string DriverName { get; set; }

        /// <summary>
        /// Holds the deserialized profile read by member name through dynamic dispatch, or null
        /// when none was fetched.
        /// </summary>
        private dynamic DriverData { get; set; }

        private void UpdateStatus()
        {
            // Connected true with ReplayPlaying true gives the orange "Waiting for session" state
            // below; ReplayPlaying still null counts as no session.
            bool iRacingStarted = Connected == true;
            bool sessionStarted = ReplayPlaying == false;

            // Update driver when in session.
            bool validDriver = iRacingStarted && sessionStarted && DriverCarIdx != null && DriverId != null;
            // ReadDriverData is async void and returns at its first await, so the controls below
            // are enabled before the profile arrives and the display fills in later.
            if (validDriver)
                ReadDriverData();
            else
                DisplayDriverData();

            // Enable or disable controls.
            firstNameTextBox.IsEnabled = validDriver;
            lastNameTextBox.IsEnabled = validDriver;
            suffixTextBox.IsEnabled = validDriver;
            countryComboBox.IsEnabled = validDriver;
            homeTownTextBox.IsEnabled = validDriver;
            teamTextBox.IsEnabled = validDriver;
            headerTextBox.IsEnabled = validDriver;
            infoTextBox.IsEnabled = validDriver;
            bioTextBox.IsEnabled = validDriver;
            latestNewsTextBox.IsEnabled = validDriver;
            websiteTextBox.IsEnabled = validDriver;
            youtubeTextBox.IsEnabled = validDriver;
            twitterTextBox.IsEnabled = validDriver;
            twitchTextBox.IsEnabled = validDriver;
            facebookTextBox.IsEnabled = validDriver;
            imageBox.IsEnabled = validDriver;
            imageBorder.IsEnabled = validDriver;
            loadImageButton.IsEnabled = validDriver;
            removeButton.IsEnabled = validDriver;
            updateButton.IsEnabled = validDriver;

            // Update title.
            if (iRacingStarted)
            {
                if (sessionStarted)
                {
                    iRacingStatus.Content = "Connected";
                    iRacingStatus.Background = new SolidColorBrush(Color.FromRgb(0, 170, 0));
                }
                else
                {
                    iRacingStatus.Content = "Waiting for session";
                    iRacingStatus.Background = new SolidColorBrush(Color.FromRgb(255, 102, 0));
                }
            }
            else
            {
                iRacingStatus.Content = "Waiting for iRacing";
                iRacingStatus.Background = new SolidColorBrush(Color.FromRgb(221, 0, 0));
            }
        }

        /// <summary>
        /// Each request uses a fresh HttpClient; ConfigureAwait(true) resumes on the UI thread so
        /// DisplayDriverData can touch controls.
        /// </summary>
        private async void ReadDriverData()
        {
            // Get driver data as JSON.
            try
            {
                string driverDataJsonString;
                using (HttpClient httpClient = new HttpClient())
                {
                    // GetStringAsync throws HttpRequestException for a non-success status, so a
                    // missing profile lands in the catch just like an unreachable server.
                    driverDataJsonString = await httpClient.GetStringAsync(new Uri(profileBase + DriverId)).ConfigureAwait(true);
                }
                // Deserializing without a target type yields a Json.NET token whose properties
                // DisplayDriverData reads by name.
                DriverData = JsonConvert.DeserializeObject(driverDataJsonString);
            }
            catch (HttpRequestException)
            {
                DriverData = null;
            }
            DisplayDriverData();
        }

        private void DisplayDriverData()
        {
            bool iRacingStarted = Connected == true;
            bool sessionStarted = ReplayPlaying == false;
            // Recomputed rather than passed in because connection or driver state may have changed
            // while the profile request was in flight.
            bool validDriver = iRacingStarted && sessionStarted && DriverCarIdx != null && DriverId != null;

            if (validDriver && DriverData != null)
            {
                // Display driver data.
                string pictureUrl = DriverData.pictureUrl;
                iRacingIdTextBox.Text = DriverId.ToString();
                iRacingNameTextBox.Text = DriverName;
                firstNameTextBox.Text = DriverData.firstName;
                lastNameTextBox.Text = DriverData.lastName;
                suffixTextBox.Text = DriverData.suffix;
                countryComboBox.Text = DriverData.country;
                homeTownTextBox.Text = DriverData.hometown;
                teamTextBox.Text = DriverData.team;
                headerTextBox.Text = DriverData.header;
                infoTextBox.Text = DriverData.info;
                bioTextBox.Text = DriverData.bio.ToString();
                latestNewsTextBox.Text = DriverData.latestNews.ToString();
                websiteTextBox.Text = DriverData.website;
                youtubeTextBox.Text = DriverData.youtube;
                twitterTextBox.Text = DriverData.twitter;
                twitchTextBox.Text = DriverData.twitch;
                facebookTextBox.Text = DriverData.facebook;

                // Load current picture.
                if (!string.IsNullOrWhiteSpace(pictureUrl)) LoadImage(serverBase + pictureUrl);
                else imageBox.Source = null;
            }
            else
            {
                // Set or clear driver data.
                if (validDriver)
                {
                    iRacingIdTextBox.Text = DriverId.ToString();
                    iRacingNameTextBox.Text = DriverName;
                }
                else
                {
                    iRacingIdTextBox.Text = string.Empty;
                    iRacingNameTextBox.Text = string.Empty;
                }
                firstNameTextBox.Text = string.Empty;
                lastNameTextBox.Text = string.Empty;
                suffixTextBox.Text = string.Empty;
                countryComboBox.Text = string.Empty;
                homeTownTextBox.Text = string.Empty;
                teamTextBox.Text = string.Empty;
                headerTextBox.Text = string.Empty;
                infoTextBox.Text = string.Empty;
                bioTextBox.Text = string.Empty;
                latestNewsTextBox.Text = string.Empty;
                websiteTextBox.Text = string.Empty;
                youtubeTextBox.Text = string.Empty;
                twitterTextBox.Text = string.Empty;
                twitchTextBox.Text = string.Empty;
                facebookTextBox.Text = string.Empty;
                imageBox.Source = null;
            }
        }

        /// <summary>
        /// HttpRequestException from any request in UploadDriver ends up here; non-success statuses
        /// beep inside UploadDriver.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Upload driver, beeping when the server can't be reached.
            try
            {
                await UploadDriver().ConfigureAwait(true);
            }
            catch (HttpRequestException)
            {
                SystemSounds.Beep.Play();
            }
        }

        /// <summary>
        /// Steps run in a fixed order and stop at the first non-success response: probe for an
        /// existing picture, PUT the profile, delete the old picture, POST the new crop, then
        /// re-read.
        /// </summary>
        private async Task UploadDriver()
        {
            // Upload driver data.
            bool fileExists;
            using (HttpClient httpClient = new HttpClient())
            {
                // Only the status matters: success means a picture is stored and must be deleted
                // before a new one is posted.
                HttpResponseMessage response = await httpClient.GetAsync(new Uri(pictureBase + DriverId)).ConfigureAwait(true);
                fileExists = response.IsSuccessStatusCode;
                response.Dispose();
            }

            // Property names match those DisplayDriverData reads, so a round trip restores every
            // field.
            dynamic json = new ExpandoObject();
            json.pictureUrl = "";
            json.firstName = firstNameTextBox.Text;
            json.lastName = lastNameTextBox.Text;
            json.suffix = suffixTextBox.Text;
            json.country = countryComboBox.Text;
            json.hometown = homeTownTextBox.Text;
            json.team = teamTextBox.Text;
            json.header = headerTextBox.Text;
            json.info = infoTextBox.Text;
            json.bio = bioTextBox.Text;
            json.latestNews = latestNewsTextBox.Text;
            json.website = websiteTextBox.Text;
            json.youtube = youtubeTextBox.Text;
            json.twitter = twitterTextBox.Text;
            json.twitch = twitchTextBox.Text;
            json.facebook = facebookTextBox.Text;

            string jsonString = JsonConvert.SerializeObject(json);
            var stringContent = new StringContent(jsonString, Encoding.UTF8, "application/json");

            using (HttpClient httpClient = new HttpClient())
            {
                var response = await httpClient.PutAsync(new Uri(profileBase + DriverId), stringContent).ConfigureAwait(true);
                if (!response.IsSuccessStatusCode)
                {
                    SystemSounds.Beep.Play();
                    return;
                }
            }

            // Remove existing file.
            if (fileExists)
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    var response = await httpClient.DeleteAsync(new Uri(pictureBase + DriverId)).ConfigureAwait(true);
                    if (!response.IsSuccessStatusCode)
                    {
                        SystemSounds.Beep.Play();
                        return;
                    }
                }
            }

            // Save new file.
            if (imageBox.Source != null)
            {

                var image = (BitmapSource)imageBox.Source;
                // Translation is in border units; dividing by the scale gives image DIPs, and
                // PixelWidth / Width converts to pixels. A 96-dpi 960x720 image at scale 0.5
                // panned to X = -100 gives offsetX 200. Both scales are always set equal, so
                // ScaleX serves for Y.
                var offsetX = Math.Round(-translateTransform.X / scaleTransform.ScaleX * image.PixelWidth / image.Width);
                var offsetY = Math.Round(-translateTransform.Y / scaleTransform.ScaleX * image.PixelHeight / image.Height);
                // The crop is the visible border area in image pixels: a 240x180 border at scale
                // 0.5 covers 480x360 pixels.
                var width = Math.Round(imageBorder.Width / scaleTransform.ScaleX * image.PixelWidth / image.Width);
                var height = Math.Round(imageBorder.Height / scaleTransform.ScaleY * image.PixelHeight / image.Height);
                var rect = new Int32Rect((int)offsetX, (int)offsetY, (int)width, (int)height);
                var cropBitmap = new CroppedBitmap(image, rect);
                // Rescales the crop to exactly 480x360 pixels, so the 480x360 crop from the
                // example scales by 1.0.
                var resizeBitmap = new TransformedBitmap(cropBitmap, new ScaleTransform(480 / width, 360 / height));
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(resizeBitmap));

                var fileName = Guid.NewGuid().ToString();
                // A GUID name keeps concurrent uploads from colliding in the temp folder.
                var filePath = Path.Combine(Path.GetTempPath(), fileName + ".jpg");

                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }

                // DeleteOnClose removes the temporary file once this stream is disposed after the
                // upload.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose))
                {
                    var stream = new StreamContent(fileStream);
                    var content = new MultipartFormDataContent();
                    // The form field name is passed with its quotes included, so the part header
                    // carries it quoted.
                    content.Add(stream, "\"driverPicture\"", fileName + ".jpg");
                    using (HttpClient httpClient = new HttpClient())
                    {
                        var response = await httpClient.PostAsync(new Uri(pictureBase + DriverId), content).ConfigureAwait(true);
                        if (!response.IsSuccessStatusCode)
                        {
                            SystemSounds.Beep.Play();
                            return;
                        }
                    }
                }
            }

            // Refresh driver data.
            ReadDriverData();
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveDriver();
        }

        /// <summary>
        /// async void with its own catch, so a network failure beeps instead of escaping; the
        /// DELETE response status is not checked.
        /// </summary>
        private async void RemoveDriver()
        {
            // Remove driver data.
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.DeleteAsync(new Uri(profileBase + DriverId)).ConfigureAwait(true);
                    response.Dispose();
                }
                catch (HttpRequestException)
                {
                    SystemSounds.Beep.Play();
                    return;
                }
            }

            // Refresh driver data.
            ReadDriverData();
        }

        private void ImageBox_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps MouseMove arriving while the drag leaves the image.
            imageBox.CaptureMouse();
            panStart = e.GetPosition(imageBorder);
            panOrigin = new Point(translateTransform.X, translateTransform.Y);
        }

        private void ImageBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (imageBox.IsMouseCaptured)
            {
                // The drag vector is reversed here, so panOrigin minus it moves the image with the
                // mouse.
                Vector position = panStart - e.GetPosition(imageBorder);
                // Translation is clamped between 0 and border minus scaled size: a 960-wide image
                // at scale 0.5 in a 240 border may move from -240 to 0, keeping the border
                // covered.
                translateTransform.X = Math.Max(Math.Min(panOrigin.X - position.X, 0d), imageBorder.Width - imageBox.Width * scaleTransform.ScaleX);
                translateTransform.Y = Math.Max(Math.Min(panOrigin.Y - position.Y, 0d), imageBorder.Height - imageBox.Height * scaleTransform.ScaleY);
            }
        }

        private void ImageBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing capture ends the drag, so later moves no longer pan.
            imageBox.ReleaseMouseCapture();
        }

        private void ImageBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Calculate focus for zooming.
            double focusX = (imageBorder.Width / 2 - translateTransform.X) / scaleTransform.ScaleX;
            double focusY = (imageBorder.Height / 2 - translateTransform.Y) / scaleTransform.ScaleY;

            // Set minimum and maximum zoom.
            double scale = scaleTransform.ScaleX + e.Delta / 20d / Math.Abs(e.Delta);
            // Only a lower limit applies: a 960x720 image in a 240x180 border cannot go below
            // 0.25; the second check can only raise scale, so both sides stay covered.
            if (imageBox.Width * scale < imageBorder.Width) scale = imageBorder.Width / imageBox.Width;
            if (imageBox.Height * scale < imageBorder.Height) scale = imageBorder.Height / imageBox.Height;

            // Set zoom.
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;
            // Places the focus point back at the border centre, then applies the same clamp as
            // panning.
            translateTransform.X = Math.Max(Math.Min(imageBorder.Width / 2 - focusX * scale, 0.0), imageBorder.Width - imageBox.Width * scaleTransform.ScaleX);
            translateTransform.Y = Math.Max(Math.Min(imageBorder.Height / 2 - focusY * scale, 0.0), imageBorder.Height - imageBox.Height * scaleTransform.ScaleY);
        }

        private void LoadImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Select file.
            var dialog = new OpenFileDialog { Title = "Driver picture", Filter = "Image files (*.png;*.jpg)|*.png;*.jpg" };
            // Local files load synchronously in LoadImage, so the picture shows at once.
            if (dialog.ShowDialog() == true) LoadImage(dialog.FileName);
        }

        /// <summary>
        /// Only clears the preview; the server picture is deleted on the next update.
        /// </summary>
        private void RemoveImageButton_Click(object sender, RoutedEventArgs e) => imageBox.Source = null;

        private void LoadImage(string path)
        {
            // Start loading image.
            image = new BitmapImage();
            image.DownloadCompleted += Image_DownloadCompleted;
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            // Remote URIs are still downloading after EndInit and are shown by the
            // DownloadCompleted handler; local files are already decoded and shown here.
            if (!image.IsDownloading) DisplayImage(image);
        }

        private void Image_DownloadCompleted(object sender, EventArgs e) => DisplayImage(image);

        private void DisplayImage(BitmapImage image)
        {
            // Calculate minimum zoom level.
            double scale = Math.Max(imageBorder.Width / image.Width, imageBorder.Height / image.Height);
            // A scale of zero or NaN, such as from an unsized border, leaves the previous image
            // and transforms untouched.
            if (scale > 0d)
            {
                imageBox.Width = image.Width;
                imageBox.Height = image.Height;
                imageBox.Source = image;
                scaleTransform.ScaleX = scale;
                scaleTransform.ScaleY = scale;
                // Resets the pan to the top-left corner, which is inside the clamp range for any
                // cover-fit scale.
                translateTransform.X = 0d;
                translateTransform.Y = 0d;
            }
        }
    }
}
