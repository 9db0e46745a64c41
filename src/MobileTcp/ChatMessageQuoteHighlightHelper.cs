/*
 * Highlights the message reached by a quote jump, moves the highlight to one target at a time, and
 * switches it off after a delay. A shared generation counter is incremented by every FlashAsync
 * and Clear call. A later flash or clear therefore cancels the timed turn-off of an earlier flash,
 * because that flash sees a changed generation when its delay ends.
 */
using PigeonChat.Models;

namespace PigeonChat.MobileTcp;

/// <summary>引用跳转高亮。</summary>
public static class ChatMessageQuoteHighlightHelper
{
    private static Message? _activeMessage;
    private static int _flashGeneration;

    public static async Task FlashAsync(Message target, int durationMs = 1200)
    {
        // A different message that is still lit is switched off before the new target lights up.
        if (_activeMessage != null && !ReferenceEquals(_activeMessage, target))
        {
            _activeMessage.QuoteJumpHighlight = false;
        }

        _activeMessage = target;
        var generation = Interlocked.Increment(ref _flashGeneration);
        target.QuoteJumpHighlight = true;
        await Task.Delay(durationMs).ConfigureAwait(true);
        // Another flash or a Clear ran during the delay, so this call leaves the flag and the
        // active message to that later call.
        if (generation != _flashGeneration)
        {
            return;
        }

        target.QuoteJumpHighlight = false;
        if (ReferenceEquals(_activeMessage, target))
        {
            _activeMessage = null;
        }
    }

    public static void Clear(Message? target = null)
    {
        Interlocked.Increment(ref _flashGeneration);

        if (target != null)
        {
            target.QuoteJumpHighlight = false;
            if (ReferenceEquals(_activeMessage, target))
            {
                _activeMessage = null;
            }

            return;
        }

        if (_activeMessage != null)
        {
            _activeMessage.QuoteJumpHighlight = false;
            _activeMessage = null;
        }
    }
}
