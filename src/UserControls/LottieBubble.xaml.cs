/*
 * Shows a sticker message as a static PNG frame and plays its Lottie animation once when the
 * message asks for it, and again when clicked. Each rebind reloads the static image through
 * LottieImageCache, consumes the message's PlayLottieWhenShown flag and queues playback for idle
 * time. When the animation raises OnStop, the animation view is hidden and the static frame comes
 * back.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PigeonChat.Models;
using PigeonChat.Utils;

namespace PigeonChat.UserControls
{
    public partial class LottieBubble
    {
        public LottieBubble()
        {
            InitializeComponent();
            DataContextChanged += LottieBubble_DataContextChanged;
            // Unsubscribing on unload pairs with the re-subscribe done on each DataContext change.
            Unloaded += (_, _) => LottieView.OnStop -= LottieView_OnStop;
        }

        private void LottieBubble_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // Remove-then-add keeps exactly one OnStop subscription, however often the bubble is
            // rebound or reloaded.
            LottieView.OnStop -= LottieView_OnStop;
            LottieView.OnStop += LottieView_OnStop;
            LottieView.Visibility = Visibility.Collapsed;

            if (e.NewValue is not Message m || string.IsNullOrEmpty(m.LottieName))
            {
                StaticImage.Source = null;
                StaticImage.Visibility = Visibility.Collapsed;
                return;
            }

            TryLoadStaticPng(m);

            // The flag is cleared on the message, so a later rebind of the same message shows the
            // static frame without replaying.
            var playAfterLayout = m.PlayLottieWhenShown;
            if (playAfterLayout)
            {
                m.PlayLottieWhenShown = false;
            }

            var hasStatic = StaticImage.Source is not null;
            StaticImage.Visibility = hasStatic ? Visibility.Visible : Visibility.Collapsed;

            if (!playAfterLayout)
            {
                return;
            }

            // Deferred to ApplicationIdle so playback starts after layout; it is skipped if the
            // bubble was rebound to another message in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (DataContext != m)
                {
                    return;
                }

                PlayLottie(m);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void TryLoadStaticPng(Message m)
        {
            var path = m.LottiePngPath;
            StaticImage.Source = LottieImageCache.GetOrLoad(path, 105);
        }

        private void EnsureLottieFileLoaded(Message m)
        {
            var path = m.LottieFilePath;

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // The same file, compared case-insensitively, is not assigned again, so a replay keeps
            // the file already set.
            if (string.Equals(LottieView.FileName, path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            LottieView.FileName = path;
        }

        private void PlayLottie(Message m)
        {
            EnsureLottieFileLoaded(m);

            // Without a file there is nothing to play, and the static image stays as it was.
            if (string.IsNullOrEmpty(LottieView.FileName))
            {
                return;
            }

            StaticImage.Visibility = Visibility.Collapsed;
            LottieView.Visibility = Visibility.Visible;
            LottieView.PlayAnimation();
        }

        private void LottieView_OnStop(object? sender, EventArgs e)
        {
            // Routes the follow-up work through the Dispatcher, so the visibility changes run
            // there.
            Dispatcher.BeginInvoke(new Action(AfterLottieStops));
        }

        private void AfterLottieStops()
        {
            if (DataContext is not Message)
            {
                return;
            }

            LottieView.Visibility = Visibility.Collapsed;

            if (StaticImage.Source is not null)
            {
                StaticImage.Visibility = Visibility.Visible;
            }
        }

        private void OnReplay(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not Message m || string.IsNullOrEmpty(m.LottieName))
            {
                return;
            }

            // Marked handled so the click does not bubble up to parent elements.
            e.Handled = true;
            PlayLottie(m);
        }
    }
}
