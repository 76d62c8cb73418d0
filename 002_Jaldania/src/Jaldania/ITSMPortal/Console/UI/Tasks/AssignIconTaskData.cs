/*
 * Wizard data for assigning an icon image to a data item. The constructor stores the item and
 * builds a preview bitmap from its "Icon" attachment. AssignImage reads a chosen file into a new
 * attachment instance, sets it as the item's Icon and rebuilds the preview. Image and ImageInfo
 * are refreshed through PropertyChanged, also when a bitmap finishes downloading. AcceptChanges
 * saves the item through the console context unless the wizard was opened from a form, and then
 * reports success.
 */
using System;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Foundation.DataSources;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO;
using System.Data.SqlTypes;
using Jaldania.ITSMPortal.Console.UI;
using System.Windows.Media;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;

namespace Jaldania.ITSMPortal.Console.UI.Tasks {
    public class AssignIconTaskData : WizardData, INotifyPropertyChanged {
        BitmapImage image;
        public event PropertyChangedEventHandler PropertyChanged;
        
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The setter raises no notification itself; showImage and image_DownloadCompleted raise
        /// Image and ImageInfo. Each non-null bitmap assigned here gets both download handlers.
        /// </summary>
        public BitmapImage Image { 
            get {
                return image;
            }
            set {
                image = value;
                
                
                if (image != null) {
                    image.DownloadFailed += new EventHandler<ExceptionEventArgs>(image_DownloadFailed);
                    image.DownloadCompleted += new EventHandler(image_DownloadCompleted);
                }

            } 
        }

        /// <summary>
        /// When true, AcceptChanges skips UpdateInstance and only reports success.
        /// </summary>
        public bool IsOpenFromForm { get; set; }

        void image_DownloadFailed(object sender, ExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Yields "DisplayName: WxH" with width and height rounded to whole numbers by the "0."
        /// format, e.g. a 31.6 by 32 bitmap named icon.png gives "icon.png: 32x32". It returns an
        /// empty string until both an image and an Icon exist.
        /// </summary>
        public string ImageInfo { 
            get {
                if (Image != null  && DataItem["Icon"] != null) {
                    return String.Format("{0}: {1:0.}x{2:0.}",
                        ((IDataItem)DataItem["Icon"])["DisplayName"],
                        Image.Width,
                        Image.Height);
                } else {
                    return "";
                }
            }
        }

        IDataItem dataItem;
        /// <summary>
        /// The setter announces only DataItem; ControlPrompt and ImageInfo also read the item but
        /// get no notification here.
        /// </summary>
        public IDataItem DataItem
        {
            get
            {
                return dataItem;
            }
            set
            {
                dataItem = value;
                NotifyPropertyChanged("DataItem");
            }
        }

        /// <summary>
        /// Places the item's DisplayName into the localized prompt template; it needs dataItem to
        /// be set.
        /// </summary>
        public string ControlPrompt {
            get {
                return String.Format(Constants.LocalizationStrings["AssignIconPrompt"], this.dataItem["DisplayName"]);
            }
        }

        public string BrowseButtonText {
            get {
                return Constants.LocalizationStrings["BrowseButtonText"];
            }
        }
      

        /// <summary>
        /// DataItem must be set before showImage, which reads the item's Icon to build the first
        /// preview.
        /// </summary>
        public AssignIconTaskData(IDataItem dataItem, bool isOpenFromForm)
        {
            this.IsOpenFromForm = isOpenFromForm;
            this.DataItem = dataItem;
            showImage();

        }

        void image_DownloadCompleted(object sender, EventArgs e)
        {
            NotifyPropertyChanged("ImageInfo");
            NotifyPropertyChanged("Image");
        }

        /// <summary>
        /// Success is reported on both paths, whether or not the instance was updated here.
        /// </summary>
        public override void AcceptChanges(WizardMode wizardMode) {
            if (!IsOpenFromForm) {
                ConsoleContextHelper.Instance.UpdateInstance(this.dataItem);
            }

            // Tells the task handler that the icon was saved, so it refreshes the view.
            this.WizardResult = WizardResult.Success;
        }

        /// <summary>
        /// The file's bytes are copied into memory by CloneStream, so the attachment content stays
        /// readable after the using block closes the file. Size is the file length in bytes,
        /// AddedDate is UTC, and Id is a fresh GUID string.
        /// </summary>
        public void AssignImage(string fullPah) {
            var fileInfo = new System.IO.FileInfo(fullPah);

            using (FileStream fileStream = new FileStream(fullPah, FileMode.Open,FileAccess.Read)) {




                IDataItem iconBit_2_DataItem = ConsoleContextHelper.Instance.CreateNewInstanceBindableItem(Constants.Class_System_FileAttachment);
                iconBit_2_DataItem["Extension"] = fileInfo.Extension;
                iconBit_2_DataItem["Size"] = fileInfo.Length;
                iconBit_2_DataItem["AddedDate"] = DateTime.UtcNow;
                iconBit_2_DataItem["Id"] = Guid.NewGuid().ToString();
                iconBit_2_DataItem["Content"] = CloneStream(fileStream);
                iconBit_2_DataItem["DisplayName"] = fileInfo.Name;

                // Replaces any previous Icon on the item; nothing is saved until AcceptChanges.
                this.dataItem["Icon"] = iconBit_2_DataItem;
                showImage(); 
            }
        }

        /// <summary>
        /// Decodes the Icon attachment's Content stream into a new bitmap, or clears Image when
        /// there is no Icon. Both notifications are raised in either case so bound views refresh.
        /// </summary>
        private void showImage()
        {
            if (this.dataItem["Icon"] != null)
            {
              IDataItem fileContent = (IDataItem)this.dataItem["Icon"];

                BitmapImage iconBitmapImage = new BitmapImage();
                iconBitmapImage.BeginInit();
                iconBitmapImage.StreamSource = (Stream)fileContent["Content"];
                iconBitmapImage.EndInit();
                this.Image = iconBitmapImage;
            }
            else
            {
                Image = null;
            }
            NotifyPropertyChanged("ImageInfo");
            NotifyPropertyChanged("Image");
        }

        /// <summary>
        /// Rewinds a seekable input so the whole content is copied even if it was read before, then
        /// copies it in 32 KB chunks until Read returns 0. The output is rewound only when the
        /// input is seekable, so a non-seekable input leaves the copy positioned at its end.
        /// </summary>
        public Stream CloneStream(Stream input)
        {
            if (input.CanSeek)
            {
                input.Position = 0;
            }

            Stream output = new MemoryStream();

            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }

            if (input.CanSeek)
            {
                output.Position = 0;
            }
            return output;
        }


    }
}
