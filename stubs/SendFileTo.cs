// Stand-in for the SendFileTo wrapper of the desktop mail client (MAPI), a host program that is not
// rebuilt: only the members Settings.cs and SettingsService call. It hands the message on as an
// .eml file written into the given folder (the user's download folder), attachments included.
using System.Net.Mail;

namespace SendFileTo
{
    public record MAPIStatus(string Error, string Status, string Message);

    public class MAPI
    {
        private readonly string _folder;
        private readonly List<string> _recipients = new();
        private readonly List<string> _attachments = new();

        public MAPI(string folder) => _folder = folder;

        public void AddRecipientTo(string email) => _recipients.Add(email);

        public void AddAttachment(string path) => _attachments.Add(path);

        public void SendMailPopup(string subject, string body) =>
            StartEmailClient(string.Join(",", _recipients), subject, body, _attachments.ToArray(), _folder);

        public static void StartEmailClient(string to, string subject, string body, string[] attachments, string folder)
        {
            Directory.CreateDirectory(folder);
            using var message = new MailMessage(to.Split(',')[0], to, subject, body);
            foreach (var path in attachments ?? Array.Empty<string>())
                if (File.Exists(path)) message.Attachments.Add(new Attachment(path));
            using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Path.GetFullPath(folder) };
            client.Send(message);
        }
    }
}
