/*
 * Builds and keeps a path to the Data folder under the application base directory.
 */
using System.Windows;

namespace DriverManager.VelroTec
{
    public class AxisInfo
    {
        private string m_strPath;

        public AxisInfo()
        {
            m_strPath = System.AppDomain.CurrentDomain.BaseDirectory + @"Data";
        }
    }

}
