/*
 * Declares an empty OrganizationManage class and an Organization type that holds a device name
 * plus ClassInfo and ClassSum strings.
 */
using System.ComponentModel;
using System.Windows;
using pbxcommon;

namespace pbxstart
{
    class OrganizationManage
    {
        public OrganizationManage()
        { }
    }

    public class Organization : INotifyPropertyChanged
    {
        public string DeviceName;
        
        int num;
        public event PropertyChangedEventHandler PropertyChanged;


        public string ClassInfo { set; get; }
        public string ClassSum { set; get; }
    }
}
