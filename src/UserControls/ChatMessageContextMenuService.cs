/*
 * Shows one shared action popup at the mouse for a message, built from the message and a
 * host-supplied context, and closes it on an outside click, wheel, any key, window deactivation,
 * move or resize. The host sets the static delegates; without ResolveContext nothing ever opens.
 * Show lazily builds the popup, binds it, opens it, then queues HookDismiss, and Dismiss closes
 * it, removes the window handlers and clears the active text selection.
 */
using PigeonChat.Models;

namespace PigeonChat.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using PigeonChat.MobileTcp;
    using PigeonChat.MobileTcp.Models;

    public static class ChatMessageContextMenuService
    {
        /// <summary>
        /// Created once by EnsurePopup and reused by every later Show.
        /// </summary>
        private static Popup _popup;

        private static MessageActionPopup _popupContent;

        /// <summary>
        /// Window whose events are hooked; replaced only when Show gets a target in a different
        /// window.
        /// </summary>
        private static Window _hostWindow;

        /// <summary>
        /// True while handlers are attached to _hostWindow, so HookDismiss never adds them twice
        /// and UnhookDismiss never removes unattached ones.
        /// </summary>
        private static bool _dismissHooked;

        public static Func<ChatMessageMenuContext> ResolveContext { get; set; }

        /// <summary>
        /// Receives the chosen action id and message; the popup is dismissed right after the call.
        /// </summary>
        public static Action<int, Message> OnAction { get; set; }

        public static Action<Message, ReplyFaceEntry> OnFaceReply { get; set; }

        /// <summary>
        /// While this returns true, Show opens nothing.
        /// </summary>
        public static Func<bool> IsMultiSelectMode { get; set; }

        public static void Show(Message message, FrameworkElement placementTarget)
        {
            if (IsMultiSelectMode?.Invoke() == true)
            {
                return;
            }

            var context = ResolveContext?.Invoke();
            if (context == null)
            {
                return;
            }

            var model = ChatMessageMenuBuilder.Build(message, context);
            // A message with no actions and no reaction faces gets no popup at all.
            if (model.Actions.Count == 0 && !model.ShowReactionFaces)
            {
                return;
            }

            EnsurePopup();
            var isOutgoing = message.IsOutgoing;
            _popupContent.Bind(message, model, isOutgoing);

            var host = Window.GetWindow(placementTarget);
            // A null window keeps the previous host; on a switch the old window's handlers are
            // removed first, so it no longer closes this popup.
            if (host != null && !ReferenceEquals(host, _hostWindow))
            {
                UnhookDismiss();
                _hostWindow = host;
            }

            _popup.PlacementTarget = placementTarget;
            // Mouse placement puts the popup at the pointer rather than against the row's bounds.
            _popup.Placement = PlacementMode.Mouse;
            _popup.IsOpen = true;

            // Hooking is queued on the dispatcher at Input priority, so the handlers are attached
            // after Show returns, not during it.
            _ = Application.Current.Dispatcher.BeginInvoke(new Action(HookDismiss), System.Windows.Threading.DispatcherPriority.Input);
        }

        public static void Dismiss()
        {
            if (_popup != null)
            {
                _popup.IsOpen = false;
            }

            UnhookDismiss();
            ColorEmojiTextBlock.ClearActiveSelection();
        }

        private static void EnsurePopup()
        {
            if (_popup != null && _popupContent != null)
            {
                return;
            }

            _popupContent = new MessageActionPopup();
            _popupContent.FaceReplySelected += (message, face) =>
            {
                OnFaceReply?.Invoke(message, face);
                Dismiss();
            };
            _popupContent.ActionSelected += (actionId, message) =>
            {
                OnAction?.Invoke(actionId, message);
                Dismiss();
            };

            // With StaysOpen true the popup never closes itself on outside clicks; the hooked
            // window handlers do that instead.
            _popup = new Popup
            {
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                StaysOpen = true,
                Focusable = false,
                Child = _popupContent
            };
        }

        private static void HookDismiss()
        {
            if (_dismissHooked || _hostWindow == null)
            {
                return;
            }

            _hostWindow.PreviewMouseDown += OnHostPreviewMouseDown;
            _hostWindow.PreviewMouseWheel += OnHostPreviewMouseWheel;
            _hostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
            _hostWindow.Deactivated += OnHostDeactivated;
            _hostWindow.LocationChanged += OnHostGeometryChanged;
            _hostWindow.SizeChanged += OnHostGeometryChanged;
            _dismissHooked = true;
        }

        private static void UnhookDismiss()
        {
            if (_hostWindow == null || !_dismissHooked)
            {
                return;
            }

            _hostWindow.PreviewMouseDown -= OnHostPreviewMouseDown;
            _hostWindow.PreviewMouseWheel -= OnHostPreviewMouseWheel;
            _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
            _hostWindow.Deactivated -= OnHostDeactivated;
            _hostWindow.LocationChanged -= OnHostGeometryChanged;
            _hostWindow.SizeChanged -= OnHostGeometryChanged;
            _dismissHooked = false;
        }

        private static void OnHostPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_popup?.IsOpen != true)
            {
                return;
            }

            // Clicks inside the popup are left to its own buttons, which dismiss after raising
            // their action.
            if (IsClickInsidePopup(e))
            {
                return;
            }

            Dismiss();
        }

        private static void OnHostPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_popup?.IsOpen == true)
            {
                Dismiss();
            }
        }

        private static void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_popup?.IsOpen != true)
            {
                return;
            }

            // Any key closes the popup, but only Escape is marked handled, so other keys still
            // reach the window's controls.
            Dismiss();
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
            }
        }

        private static void OnHostDeactivated(object sender, EventArgs e)
        {
            Dismiss();
        }

        private static void OnHostGeometryChanged(object sender, EventArgs e)
        {
            Dismiss();
        }

        /// <summary>
        /// The window-relative click is turned into screen coordinates, then into the popup child's
        /// own. For a 200×80 child, a local point (50, 90) is outside because 90 &gt; 80.
        /// </summary>
        private static bool IsClickInsidePopup(MouseButtonEventArgs e)
        {
            if (_popup?.Child is not FrameworkElement popupChild || _hostWindow == null)
            {
                return false;
            }

            try
            {
                var screen = _hostWindow.PointToScreen(e.GetPosition(_hostWindow));
                var local = popupChild.PointFromScreen(screen);
                return local.X >= 0 && local.Y >= 0 && local.X <= popupChild.ActualWidth && local.Y <= popupChild.ActualHeight;
            }
            catch
            {
                return false;
            }
        }
    }
}
