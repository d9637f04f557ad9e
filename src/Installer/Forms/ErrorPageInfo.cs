/*
 * Plain data carriers handed to the page controller's error page: a title, one message or a list
 * of messages with optional links, whether a retry is offered, and an optional extra button with
 * its click handler.
 */
using System.Collections.Generic;
using System.Windows;

namespace InstHostWpf.Forms
{
    public struct MessageStruct
    {
        public string Message { get; set; }
        public string ExternalLink { get; set; }
    }

    public struct ErrorPageInfo
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsRepeatable { get; set; }
        public string ExternalLink { get; set; }
        public bool IsManyMessages { get; set; }
        public List<MessageStruct> Messages { get; set; }
        public string AdditionalButtonName { get; set; }
        public RoutedEventHandler AdditionalButtonAction { get; set; }
    }
}
