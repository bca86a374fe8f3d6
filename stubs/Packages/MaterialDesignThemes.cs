// Stand-in for MaterialDesignThemes.Wpf, which no registry serves here: the snackbar message queue and a
// Snackbar control that shows each enqueued message in turn for a few seconds.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public interface ISnackbarMessageQueue
    {
        void Enqueue(object content);
    }

    public class SnackbarMessageQueue : ISnackbarMessageQueue
    {
        private readonly Queue<object> _pending = new Queue<object>();

        internal event Action MessageEnqueued;

        public void Enqueue(object content)
        {
            _pending.Enqueue(content);
            MessageEnqueued?.Invoke();
        }

        internal bool TryDequeue(out object content) => _pending.TryDequeue(out content);
    }

    public class Snackbar : ContentControl
    {
        /// <summary>
        /// Each message stays up for a fixed three seconds, with no action button, no animation and
        /// no pause while the mouse is over it, all of which the MaterialDesignThemes Snackbar has.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).Attach((SnackbarMessageQueue)e.NewValue)));

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContentControl'><Border Background='#FF323232' Padding='16,8' TextElement.Foreground='White'><ContentPresenter /></Border></ControlTemplate>");
            _timer.Tick += (s, e) => ShowNext();
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        private void Attach(SnackbarMessageQueue queue)
        {
            if (queue == null) return;
            queue.MessageEnqueued += () => { if (!_timer.IsEnabled) ShowNext(); };
            ShowNext();
        }

        private void ShowNext()
        {
            if (MessageQueue != null && MessageQueue.TryDequeue(out object content))
            {
                Content = content;
                Visibility = Visibility.Visible;
                _timer.Start();
            }
            else
            {
                _timer.Stop();
                Visibility = Visibility.Collapsed;
            }
        }
    }
}
