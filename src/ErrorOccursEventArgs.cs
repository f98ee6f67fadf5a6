/*
 * Carries an error title and details for ErrorOccured. The title must not be null, and null
 * details become a fixed placeholder text.
 */
using System;
using brirelio.Next;

namespace brirelio.DataTransfer.Client
{
    /// <summary>
    /// 提示出错的消息的事件参数
    /// </summary>
    public class ErrorOccursEventArgs:EventArgs
    {
        public ErrorOccursEventArgs(string title, string details = null)
        {
            title.ShouldBeNotNullArgument(nameof(title));
            ErrorTitle = title;
            ErrorDetail = details ?? "无详细信息";
        }

        public string ErrorTitle { get; }
        public string ErrorDetail { get; }
    }
}
