/*
 * Fetches notifications for a release key and a display key from a remote JSON service. It saves
 * each image's Base64 content as a file under NotificationImages in the application folder. It
 * returns the notifications as JSON in which each saved image is referred to by its file name
 * instead of its content. GetNotificationFromService posts the credentials and keys, then
 * MakeImage writes each image while the DTOs are copied into their Plane counterparts. A failure
 * is rethrown as a plain Exception whose message carries a prefix for each layer it passed
 * through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace PlusDotNetDependencies.VBHelper.Notifications
{
    public class NotificationService
    {
        private const string _ixvozaNotificatoinUrl = "https://portal.vendor.example:8003/api/Notification/GetByPlaceOfNotificationKey";
        private const string _notificationFolderName = "NotificationImages";
        private const string _notificationUserName = "YOUR_USER_NAME";
        private const string _notificationPassword = "YOUR_PASSWORD";

        public string GetNotification(string releaseKey, string displayKey)
        {
            try
            {
                var notifications = GetNotificationFromService(releaseKey, displayKey);
                // Images go into a folder beside the application's base directory, created on
                // first use.
                var imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _notificationFolderName);

                var notificationsPlane = new List<NotificationPlaneDTO>();

                if (!Directory.Exists(imagePath))
                {
                    Directory.CreateDirectory(imagePath);
                }

                // A null result from the service makes this loop throw, which surfaces as "Error
                // In Service: " plus the null-reference message.
                foreach (var notification in notifications)
                {
                    var imagesPlane = new List<NotificationImagePlaneDTO>();

                    foreach (var item in notification.Images)
                    {
                        // An image with no Base64 content gets an empty name here rather than
                        // failing the notification.
                        var imageName = MakeImage(item, imagePath);

                        var notificationImagePlaneDTO = new NotificationImagePlaneDTO
                        {
                            NotificationID = item.NotificationID,
                            ButtonText = item.ButtonText,
                            Remark = item.Remark,
                            Image = imageName,
                            ImageLink = item.ImageLink,
                            ButtonColor = item.ButtonColor,
                            ButtonTextColor = item.ButtonTextColor
                        };

                        imagesPlane.Add(notificationImagePlaneDTO);
                    }

                    // Fields other than Images are copied unchanged; the place DTOs are the same
                    // objects as in the deserialized notification, not copies.
                    var notificationPlaneDTO = new NotificationPlaneDTO
                    {
                        ID = notification.ID,
                        Title = notification.Title,
                        BeginDateTime = notification.BeginDateTime,
                        EndDateTime = notification.EndDateTime,
                        PlaceOfDisplayNotification = notification.PlaceOfDisplayNotification,
                        PlaceOfReleaseNotification = notification.PlaceOfReleaseNotification,
                        Images = imagesPlane
                    };

                    notificationsPlane.Add(notificationPlaneDTO);
                }

                // Each entry keeps the Plane DTO property names, so a client reads Images[i].Image
                // as a file name relative to NotificationImages.
                return JsonConvert.SerializeObject(notificationsPlane);
            }
            catch (Exception ex)
            {
                // Inner messages are kept, but stack traces and exception types are lost, so
                // callers can only inspect the text.
                throw new Exception("Error In Service: " + ex.Message);
            }
        }

        private string MakeImage(NotificationImageDTO image, string imagePath)
        {
            try
            {
                var imageName = string.Empty;

                if (string.IsNullOrEmpty(image.Image.ValueBase64))
                {
                    return imageName;
                }

                // Invalid Base64 throws FormatException, which is reported as "Error In Make
                // Image: ..." inside the outer service prefix.
                var imageBytes = Convert.FromBase64String(image.Image.ValueBase64);
                var imageFileInfo = new FileInfo(image.Image.FileName);

                // The file is named after the notification ID plus the extension of the sent
                // FileName, so "banner.png" for ID g is saved as "g.png"; images sharing an ID and
                // extension write to the same file, the later replacing the earlier.
                imageName = image.NotificationID + imageFileInfo.Extension;

                // WriteAllBytes overwrites an existing file, so a repeated call refreshes images
                // in place.
                File.WriteAllBytes(Path.Combine(imagePath, imageName), imageBytes);

                return imageName;
            }
            catch (Exception ex)
            {
                throw new Exception("Error In Make Image: " + ex.Message);
            }
        }

        private IEnumerable<NotificationDTO> GetNotificationFromService(string releaseKey, string displayKey)
        {
            try
            {
                var autentication = new AutenticationDTO
                {
                    AccountKey = "YOUR_ACCOUNT_KEY",
                    AccountType = 1,
                    UserName = _notificationUserName,
                    Password = _notificationPassword
                };

                var notificatoinPlace = new NotificationPlaceDTO
                {
                    releaseKey = releaseKey,
                    displayKey = displayKey
                };

                var request = (HttpWebRequest)WebRequest.Create(_ixvozaNotificatoinUrl);
                request.ContentType = "application/json";
                request.Method = "POST";
                using (var sw = new StreamWriter(request.GetRequestStream()))
                {
                    // The body has the shape
                    // {"AccountInfo":{...},"notificationPlace":{"releaseKey":...,"displayKey":...}},
                    // using the anonymous type's property names as written.
                    var data = new { AccountInfo = autentication, notificationPlace = notificatoinPlace };
                    var json = JsonConvert.SerializeObject(data);
                    sw.Write(json);
                }

                // A non-success HTTP status makes GetResponse throw a WebException, which the
                // catch below wraps.
                var response = (HttpWebResponse)request.GetResponse();
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    // The whole body is read and deserialized as a sequence of NotificationDTO; a
                    // body of null yields a null sequence.
                    return JsonConvert.DeserializeObject<IEnumerable<NotificationDTO>>(sr.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error In Get Notificatoin From Service : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Credentials block sent as AccountInfo; its property names become the JSON keys.
    /// </summary>
    public class AutenticationDTO
    {
        public string AccountKey { get; set; }
        public int AccountType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// The lower-case property names become the JSON keys releaseKey and displayKey as written.
    /// </summary>
    public class NotificationPlaceDTO
    {
        public string releaseKey { get; set; }
        public string displayKey { get; set; }
    }

    public class NotificationDTO
    {
        /// <summary>
        /// Images starts as an empty list, so a response that omits it still loops cleanly in
        /// GetNotification.
        /// </summary>
        public NotificationDTO()
        {
            Images = new List<NotificationImageDTO>();
        }

        public Guid ID { get; set; }

        public string Title { get; set; }

        public DateTime BeginDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        public List<NotificationImageDTO> Images { get; set; }

        public IDTitleKeyDTO PlaceOfReleaseNotification { get; set; }

        public IDTitleKeyDTO PlaceOfDisplayNotification { get; set; }
    }

    public class NotificationImageDTO
    {
        public NotificationImageDTO()
        {
            Image = new ImageDTO();
        }

        public Guid NotificationID { get; set; }
        public string Remark { get; set; }
        public ImageDTO Image { get; set; }
        public string ImageLink { get; set; }
        public string ButtonText { get; set; }
        public string ButtonColor { get; set; }
        public string ButtonTextColor { get; set; }
    }

    /// <summary>
    /// Only FileName and ValueBase64 are read by MakeImage.
    /// </summary>
    public class ImageDTO
    {
        public int[] Value { get; set; }
        public string FileName { get; set; }
        public string ValueBase64 { get; set; }
    }

    public class IDTitleKeyDTO
    {
        public IDTitleKeyDTO()
        {
        }

        /// <summary>
        /// Type is not set here and stays 0 unless deserialization fills it.
        /// </summary>
        public IDTitleKeyDTO(Guid id, string title, string key, bool systematic)
        {
            ID = id;
            Title = title;
            Key = key;
            Systematic = systematic;
        }

        public Guid ID { get; set; }

        public string Title { get; set; }

        public string Key { get; set; }

        public int Type { get; set; }

        public bool Systematic { get; set; }
    }

    /// <summary>
    /// Same shape as NotificationDTO, except that Images holds NotificationImagePlaneDTO, whose
    /// Image is a file name string.
    /// </summary>
    public class NotificationPlaneDTO
    {
        public NotificationPlaneDTO()
        {
            Images = new List<NotificationImagePlaneDTO>();
        }

        public Guid ID { get; set; }

        public string Title { get; set; }

        public DateTime BeginDateTime { get; set; }

        public DateTime EndDateTime { get; set; }

        public List<NotificationImagePlaneDTO> Images { get; set; }

        public IDTitleKeyDTO PlaceOfReleaseNotification { get; set; }

        public IDTitleKeyDTO PlaceOfDisplayNotification { get; set; }
    }

    public class NotificationImagePlaneDTO
    {
        public Guid NotificationID { get; set; }
        public string Remark { get; set; }
        public string Image { get; set; }
        public string ImageLink { get; set; }
        public string ButtonText { get; set; }
        public string ButtonColor { get; set; }
        public string ButtonTextColor { get; set; }

        public NotificationImagePlaneDTO()
        {
        }
    }
}
