/*
 * Builds the installer's error page, where each error message becomes an ErrorPageMessageContainer
 * grid holding wrapped text, an optional clickable link and a 32x32 icon, plus a right-click item
 * that copies the text. ErrorPage.SetError runs on the page's dispatcher: it sets the title,
 * appends one container per message, and decides whether the additional button is shown and which
 * handler it runs. ResetState detaches that handler and empties the list, because SetError only
 * appends to it. The lastEvent field links the two, so each call replaces the button's click
 * handler instead of stacking another one. Close ends through control.ExitWithError, and the
 * default retry handler returns to the page that reported the error.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// The text and the icon share the grid's single cell. The text's left margin of 40 leaves room
    /// for the 32-pixel icon, which is drawn at the top left.
    /// </summary>
    class ErrorPageMessageContainer : Grid
    {
        private TextBlock errorMessage;
        private Image icon;

        /// <summary>
        /// Plain-text copy of what is displayed, built in MessageInit and copied by Copy_Click. It
        /// starts as null, and += on a null string yields just the right-hand side.
        /// </summary>
        private string fullMessage;

        public ErrorPageMessageContainer(string message, string iconName, string link = null)
        {
            // The menu is attached to the whole grid, so right-clicking anywhere on the message or
            // the icon offers the copy item.
            ContextMenu contextMenu = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Click += Copy_Click;
            item.Header = "Копировать";
            contextMenu.Items.Add(item);
            this.ContextMenu = contextMenu;


            errorMessage = new TextBlock();
            icon = new Image();

            MessageInit(message, link);
            ImageInit(iconName);
            // The icon is added after the text, so it is drawn on top of the text's empty left
            // margin.
            Children.Add(errorMessage);
            Children.Add(icon);
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Clear followed by SetText replaces whatever the clipboard held with this message's
            // text.
            Clipboard.Clear();
            Clipboard.SetText(fullMessage);
        }

        private void MessageInit(string message, string link)
        {
            errorMessage.TextWrapping = TextWrapping.Wrap;
            errorMessage.Foreground = Brushes.Black;
            errorMessage.FontSize = 16;
            errorMessage.Margin = new Thickness(40, 0, 0, 12);
            errorMessage.VerticalAlignment = VerticalAlignment.Top;
            
            errorMessage.Inlines.Add(message);
            fullMessage += message;

            // The same string is both the visible hyperlink text and the target handed to
            // Process.Start, so it must be something the shell can open, such as a URL.
            if (link != null)
            {
                Hyperlink hyperlink = new Hyperlink();
                hyperlink.Inlines.Add(link);
                hyperlink.Click += (object sender, RoutedEventArgs e) =>
                {
                    // A failure to open the link is only logged, so the error page stays usable.
                    try
                    {
                        InstInterface.Logger.Write("Переход по внешней ссылке " + link);
                        System.Diagnostics.Process.Start(link);
                    }
                    catch (Exception ex)
                    {
                        InstInterface.Logger.Write("Ошибка перехода: " + ex.Message,ex);
                        return;
                    }
                };

                errorMessage.Inlines.Add("\nДля ручной установки перейдите по ссылке: \n");
                errorMessage.Inlines.Add(hyperlink);
                // The hyperlink inline has no plain text of its own, so the clipboard copy appends
                // the raw link string instead.
                fullMessage += "\n.Для ручной установки перейдите по ссылке: \n" + link;
            }
        }

        private void ImageInit(string name)
        {
            Uri path = new Uri(@"pack://application:,,,/Installer;component/Resources/" + name);
            icon.Source = new System.Windows.Media.Imaging.BitmapImage(path);
            icon.Stretch = Stretch.Fill;
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Width = 32;
            icon.Height = 32;
        }
    }



    /// <summary>
    /// Логика взаимодействия для ErrorPage.xaml
    /// </summary>
    public partial class ErrorPage : Page, IPage
    {
        public bool IsWorkNeeded()
        {
            return true;
        }

        /// <summary>
        /// This is null when the page is built with the parameterless constructor. Both the close
        /// handler and the default retry handler call through it.
        /// </summary>
        PageControl control;
        InstInterface.PageName id;

        /// <summary>
        /// Страница информации об ошибке.
        /// </summary>
        public ErrorPage()
        {
            InitializeComponent();
            // These are placeholder texts. SetError replaces the title, and ResetState restores
            // "Повторить" on the button.
            title.Text = "Заголовок ошибки";
            closeButton.Content = "Закрыть";
            additionalButton.Content = "Повторить";
        }
        public ErrorPage(PageControl control) : this()
        {
            this.control = control;
            this.id = InstInterface.PageName.PageError;
        }

        public void DoWork()
        {
            
        }

        string link;

        /// <summary>
        /// This is the page that reported the error. The default retry handler navigates back to
        /// it.
        /// </summary>
        private InstInterface.PageName senderId;
        /// <summary>
        /// This is the handler currently attached to additionalButton. It is kept so it can be
        /// detached before a new one is attached.
        /// </summary>
        private RoutedEventHandler lastEvent;

        public void  SetError(ErrorPageInfo errorInfo, InstInterface.PageName sender)
        {
            senderId = sender;
            // Invoke runs the delegate synchronously on the UI thread, so worker threads can
            // report errors without touching controls directly.
            this.Dispatcher.Invoke(
            new Action(
                   delegate
                   {
                       InstInterface.Logger.Write("SetError");
                       if (lastEvent != null)
                           additionalButton.Click -= lastEvent;
                       title.Text = errorInfo.Title;
                       // IsManyMessages selects between the Messages list and the single
                       // Message/ExternalLink pair. Either way, every entry uses the cancel.png
                       // icon.
                       if (errorInfo.IsManyMessages)
                       {
                           InstInterface.Logger.Write("ErrorInfo: " + errorInfo.Messages.Count);
                           foreach (var message in errorInfo.Messages)
                           {
                               CreateSingleError(message.Message, message.ExternalLink, "cancel.png");
                           }
                       }
                       else
                       {
                           CreateSingleError(errorInfo.Message, errorInfo.ExternalLink, "cancel.png");
                       }
                       // A custom AdditionalButtonAction takes precedence over the default retry.
                       // For example, IsRepeatable true with no action attaches
                       // additionalButton_Click, which calls control.NextPage(senderId). Without
                       // AdditionalButtonName, the button keeps its current caption.
                       if (errorInfo.IsRepeatable || errorInfo.AdditionalButtonAction != null)
                       {
                           additionalButton.Visibility = Visibility.Visible;
                           if (errorInfo.AdditionalButtonName != null)
                               additionalButton.Content = errorInfo.AdditionalButtonName;

                           if (errorInfo.AdditionalButtonAction == null)
                               lastEvent = additionalButton_Click;
                           else
                               lastEvent = errorInfo.AdditionalButtonAction;

                           additionalButton.Click += lastEvent;
                       }
                       else
                       {
                           // Hidden, unlike Collapsed, keeps the button's layout space, so the
                           // other controls do not shift.
                           additionalButton.Visibility = Visibility.Hidden;
                       }
                   }
              )
         );
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            control.ExitWithError();
        }

        private void additionalButton_Click(object sender, RoutedEventArgs e)
        {
            control.NextPage(senderId);
        }
        public void ResetState()
        {
            this.Dispatcher.Invoke(
            new Action(
                                   delegate
                                   {
                                       // lastEvent is not cleared here. That is harmless, because
                                       // removing a delegate that is no longer attached does
                                       // nothing.
                                       if (lastEvent != null)
                                           additionalButton.Click -= lastEvent;
                                       errorsList.Items.Clear();
                                       additionalButton.Content = "Повторить";
                                       InstInterface.Logger.Write("ResetState");
                                   }
                                    
                                  )
                              );
        }


        public void CreateSingleError(string message, string link, string iconName)
        {
            ErrorPageMessageContainer container = new ErrorPageMessageContainer(message, iconName, link);
            // Every message gets the same fixed height of 200, whatever the length of its text.
            container.Height = 200;
            container.HorizontalAlignment = HorizontalAlignment.Left;
            container.VerticalAlignment = VerticalAlignment.Top;
            container.Visibility = Visibility.Visible;

            errorsList.Items.Add(container);
        }

        /// <summary>
        /// Pause, Continue and Prepare satisfy IPage and do nothing on this page.
        /// </summary>
        public void Pause()
        {

        }
        public void Continue()
        {

        }
        public void Prepare(object param = null)
        {

        }
    }
}
