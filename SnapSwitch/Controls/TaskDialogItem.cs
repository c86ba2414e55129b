/*
 * A templated content control that carries a dialog result and a title alongside its content. When
 * its template is applied, it looks up the Button named by the TaskButton part and re-raises that
 * button's Click as its own Click event, with the item itself as sender. Click therefore only
 * fires once a template containing that part has been applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SnapSwitch.Controls
{
    /// <summary>
    /// Declares the named Button part that OnApplyTemplate looks up; with a template that lacks it,
    /// the item's Click never fires.
    /// </summary>
    [TemplatePart(Name = TaskDialogItem.TaskButtonPart, Type = typeof(Button))]
    public class TaskDialogItem : ContentControl
    {
        public const string TaskButtonPart = "TaskButton";

        public static readonly DependencyProperty ResultProperty =
            DependencyProperty.Register(
                "Result",
                typeof(DialogResult),
                typeof(TaskDialogItem),
                new PropertyMetadata(DialogResult.None));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                "Title",
                typeof(string),
                typeof(TaskDialogItem),
                new PropertyMetadata(string.Empty));

        public TaskDialogItem()
        {
            this.DefaultStyleKey = typeof(TaskDialogItem);
        }

        public TaskDialogItem(DialogResult result, string title, object content)
            : this()
        {
            this.Result = result;
            this.Title = title;
            this.Content = content;
        }

        public DialogResult Result
        {
            get { return (DialogResult)GetValue(TaskDialogItem.ResultProperty); }
            set { SetValue(TaskDialogItem.ResultProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TaskDialogItem.TitleProperty); }
            set { SetValue(TaskDialogItem.TitleProperty, value); }
        }

        public event EventHandler<RoutedEventArgs> Click;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the part is missing or is not a Button, the as-cast yields null and no handler is
            // attached.
            Button taskButton = GetTemplateChild(TaskButtonPart) as Button;
            if (taskButton != null)
            {
                taskButton.Click += this.taskButton_Click;
            }
        }

        private void taskButton_Click(object sender, RoutedEventArgs e)
        {
            // Copying the delegate to a local before the null check means a handler removed
            // between the check and the call cannot cause a null invocation.
            EventHandler<RoutedEventArgs> clickHandler = this.Click;
            if (clickHandler != null)
            {
                clickHandler(this, e);
            }
        }
    }
}
