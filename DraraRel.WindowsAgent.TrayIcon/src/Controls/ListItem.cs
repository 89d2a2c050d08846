/*
 * Pairs any value with display text; ToString returns the text, so a list control that calls
 * ToString shows the label while Value carries the data.
 */
namespace DraraRel.WindowsAgent.TrayIcon.Controls
{
    public class ListItem
    {
        public ListItem(object value, string text)
        {
            Value = value;
            Text = text;
        }

        public string Text { get; }
        public object Value { get; }

        public override string ToString()
        {
            return Text;
        }
    }
}
