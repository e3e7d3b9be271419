/*
 * Sends clipboard text to the remote side for a clipboard epoch. It waits for input to finish,
 * flushes input, queues a release and flushes again, then transfers the text and tries to paste
 * it. It stops quietly when the epoch loses clipboard control and reports any exception as a
 * message.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeVel {
public sealed partial class ViewerWindow : Form {
    internal async Task SendTextClipboardAsync(string epoch, string text) {
        var revision = ClipboardDestinationRevision;
        try {
            TextClipboardRules.Validate(text);
            while (inputBusy && !ended) await Task.Delay(10);
            // The epoch is checked again after every await, because control may change while
            // waiting.
            await SendInput();
            if (!HasClipboardControl(epoch)) return;
            Queue(new InputEvent { kind = "release" });
            while (inputBusy && !ended) await Task.Delay(10);
            await SendInput();
            if (!HasClipboardControl(epoch)) return;
            await TextClipboardTransfer(epoch, text);
            if (!PasteStagedClipboard(epoch, revision)) ClipboardMessage("Text is ready. Click the remote destination and paste.");
        }
        catch (Exception e) { ClipboardMessage(e.Message); }
    }
}
}
