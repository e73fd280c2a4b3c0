/*
 * Builds a printed body composition report from one BIA measurement. The constructor fills the
 * company header, date and client text from settings and the session, and averages left and right
 * whole-body impedance at three frequencies. It then writes the mass and water values and encodes
 * the measurement's short link as a QR image. Convert turns the QRCoder bitmap into a WPF image
 * source.
 */
using JalneLor.Device;
using JalneLor.Model;
using QRCoder;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace JalneLor.ReportsV2
{
    public partial class BiaReportQr : UserControl
    {
        private readonly BIADataResults Results;

        internal BiaReportQr(BIADataResults results, BIAMeasurement data)
        {
            InitializeComponent();

            Results = results;

            // With null results nothing is filled in, and the controls keep their designed
            // content.
            if (Results != null)
            {
                string PNAME = DBSettings.GetKey("PNAME");
                string PADRESA = DBSettings.GetKey("PADRESA");

                var LOGO = DBSettings.GetImage("LOGO");
                imgCompany.Source = LOGO;

                txtCompanyDetails.Text = PNAME + "\n\n" + PADRESA;
                txtDate.Text = results.Date.ToString("dd. MMMM yyyy");

                txtClient.Text = Sessions.GetClientInfo();

                var dataBia = data.GetData<BIAData>();
                var leftSegments = dataBia.Segments[BiaSegmentName.WholeBodyL];
                var rightSegments = dataBia.Segments[BiaSegmentName.WholeBodyR];

                // Each frequency shows the mean of the left and right whole-body impedance with no
                // decimals, e.g. 500 and 520 give "510".
                txtImp5.Text = $"{(leftSegments.Get5k().Impedance + rightSegments.Get5k().Impedance) / 2.0:F0}";
                txtImp50.Text = $"{(leftSegments.Get50k().Impedance + rightSegments.Get50k().Impedance) / 2.0:F0}";
                txtImp500.Text = $"{(leftSegments.Get500k().Impedance + rightSegments.Get500k().Impedance) / 2.0:F0}";

                txtWeightAbs.Text = $"Hmotnost\n{Results.Weight:F1} kg";
                txtAthAbs.Text = $"ATH\n{Results.FFM:F1} kg";
                txtCTVAbs.Text = $"CTV\n{Results.TBW:F1} l";
                txtECTAbs.Text = $"ECT\n{Results.ECW:F1} l";
                txtICTAbs.Text = $"ICT\n{Results.ICW:F1} l";

                // Dry fat-free mass is fat-free mass minus total body water, e.g. 60.0 minus 44.0
                // shows 16.0 kg.
                txtBezvATHAbs.Text = $"Bezvodá ATH\n{Results.FFM - Results.TBW:F1} kg";
                txtTukAbs.Text = $"Tuk\n{Results.Fat:F1} kg";

                var link = data.GetOrCreateQrLinkShort();

                // Generate the QR code
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Error correction level Q lets the code still be read with roughly a quarter of
                // it damaged.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(link, QRCodeGenerator.ECCLevel.Q);

                QRCode qrCode = new QRCode(qrCodeData);
                // 20 is the pixel size of each QR module.
                Bitmap qrCodeImage = qrCode.GetGraphic(20);

                imgQR.Source = Convert(qrCodeImage);

                txtLink.NavigateUri = new System.Uri(link);
                txtLinkText.Text = link;
            }
        }

        public BitmapImage Convert(Bitmap src)
        {
            MemoryStream ms = new MemoryStream();
            src.Save(ms, ImageFormat.Bmp);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // Saving leaves the stream at its end, so it is rewound before BitmapImage reads it.
            ms.Seek(0, SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }
    }
}
