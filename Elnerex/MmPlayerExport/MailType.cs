/*
 * Lists two mail formats, with HTML as 0 and plain text as 1.
 */
using Elnerex.MindManager.Interop;

namespace Elnerex.MmPlayerExport
{
    enum MailType
    {
        HTML = 0,
        PlainText = 1
    }
}
