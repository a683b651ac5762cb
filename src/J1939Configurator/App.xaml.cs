using CANIO;
using J1939;
using Microsoft.Win32;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace J1939Configurator
{
    public partial class App : Application
    {
    }
}
