/*
 * Three mail template parts numbered 0 to 2: the subject, plain text content and HTML content.
 */
namespace Galdezo.Server.BLL
{
    public enum MailTemplateGenerateType
    {
        Subject = 0,
        ContentText = 1,
        ContentHTML = 2
    }
}
