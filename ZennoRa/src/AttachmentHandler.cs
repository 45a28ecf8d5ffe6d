/*
 * Holds one image cell value and notifies subscribers through PropertyChanged each time it is set.
 */
using System.ComponentModel;

namespace ZennoRa
{
    public class AttachmentHandler : INotifyPropertyChanged
    {
        private ImageCellContent deleteImageCell;

        public event PropertyChangedEventHandler PropertyChanged;

        public AttachmentHandler()
        {

        }

        public ImageCellContent DeleteImageCell
        {
            get { return deleteImageCell; }
            set 
            { 
                deleteImageCell = value;
                // Fires on every assignment, even an unchanged value; the string must match the
                // property name.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DeleteImageCell"));
            }
        }
    }
}
