using System;
using System.Windows;

namespace Order
{
    class Program
    {
        [STAThread]
        static void Main()
        {
            // The window stays hidden until the host sends Action=Show.
            Application app = new Application();
            Window window = new Window();
            new Client(window);
            app.Run();
        }
    }
}
