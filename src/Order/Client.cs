/*
 * Shows a borderless order panel in a window and links it to a host over a local named pipe whose
 * name ends in this process's Id. A thread-pool read loop puts each pipe message into one shared
 * field. A UI timer takes the message from that field and dispatches it, so window and grid
 * changes run on the UI thread. A Bound message places the window and builds the grid, which item
 * messages depend on. Action messages hide, show or stop the panel or add and remove items, and
 * the Order button writes the current rows back to the host as XML over the same pipe.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Security.Principal;
using System.Xml;

namespace Order
{
    class Client
    {
        Window window;
        DispatcherTimer timer;
        NamedPipeClientStream pipeClient = null;
        /// <summary>
        /// Item grid: row 0 is the header, and each later row holds a name block, a cost block, a
        /// quantity combo and a remove button in columns 0 to 3.
        /// </summary>
        Grid dataGrid;
        /// <summary>
        /// Hand-off slot between the pipe reader thread and the UI timer: the reader sets it, then
        /// waits until the timer has set it back to null before reading again.
        /// </summary>
        string message = null;
        /// <summary>
        /// Reset by each build; addNode and removeNode append the parsed XML node to it.
        /// </summary>
        List<XmlNode> nodes;
        TextBlock totalTx;
        public Client(Window window)
        {
            this.window = window;
            // The panel has no border, cannot be resized and has no taskbar button, so its place
            // and size come only from the Bound message.
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            window.ShowInTaskbar = false;
            // A closed panel releases its timer and pipe.
            window.Closed += (s, e) => stop();
            // grab this process's Id...
            int pid = Process.GetCurrentProcess().Id;
            // and create a pipeName...
            string pipeName = "NoticeBoard_" + pid;
            // The pipe must exist before read() begins, since read() calls BeginRead on it.
            createPipe(pipeName);
            read(); // start async reader..
            // our timer will dispatch messages...
            timer = new DispatcherTimer();
            // A pending message waits about a tenth of a second at most before the UI thread
            // dispatches it.
            timer.Interval = TimeSpan.FromSeconds(0.1);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }
        /// <summary>
        /// Connects to the pipe server on the local machine ("."), waiting up to five seconds for
        /// it.
        /// </summary>
        void createPipe(string pipeName)
        {
            string serverName = ".";
            try
            {
                this.pipeClient = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                this.pipeClient.Connect(5000);
                // In message mode each read returns bytes from a single message the host wrote;
                // the mode can only be set after Connect succeeds.
                this.pipeClient.ReadMode = PipeTransmissionMode.Message;
            }
            catch (Exception e)
            {
                // On failure the error goes only to the console and the pipe is left null or
                // unconnected, so BeginRead in read() fails inside its empty catch and no messages
                // arrive.
                Console.WriteLine("The client throws the error: {0}", e.Message);
            }
        }
        /// <summary>
        /// Runs on the UI thread from timer_Tick and chooses what to do by the message's prefix.
        /// </summary>
        void dispatch(string message)
        {
            // Messages with no '=' or ending in '=' are ignored, e.g. "Ping" or "Bound=".
            if (!message.Contains("=") || message.EndsWith("=")) return;
            if (message.StartsWith("Bound"))
            {
                // Substring(6) skips "Bound=", so "Bound=10,20,300,400" leaves "10,20,300,400",
                // which Rect.Parse reads as x 10, y 20, width 300 and height 400.
                string rs = message.Substring(6).TrimEnd('\0');
                try
                {
                    Rect r = Rect.Parse(rs);
                    build(r);
                }
                catch (Exception ex)
                {
                    // A bad rectangle leaves the panel unbuilt, and later Update or Remove
                    // messages then fail on the missing grid and land in their own message box.
                    MessageBox.Show("Parse Error " + ex.Message);
                    return;
                }
            }
            if (message.StartsWith("Action"))
            {
                // Hide, Show and Stop are matched by how the message ends, e.g. "Action=Hide".
                if (message.EndsWith("Hide")) window.Hide();
                if (message.EndsWith("Show"))
                {
                    if (window.Visibility != Visibility.Visible) window.Show();
                }
                if (message.EndsWith("Stop"))
                {
                    // Close raises Closed, so stop() shuts the timer and pipe before the process
                    // is killed.
                    window.Close();
                    // this will prevent pipe closed error...
                    Process.GetCurrentProcess().Kill();
                }
                if (message.StartsWith("Action=Update") || message.StartsWith("Action=Remove"))
                {
                    // Substring(14) skips "Action=Update " or "Action=Remove ", both 14 characters
                    // with the space, leaving only the XML, e.g.
                    // <Item><Name>Tea</Name><Cost>$2.50</Cost></Item>.
                    string xmls = message.Substring(14);
                    try
                    {
                        XmlDocument xd = new XmlDocument();
                        // With no resolver, the parser does not fetch external DTDs or entities
                        // named in the XML.
                        xd.XmlResolver = null;
                        xd.LoadXml(xmls);
                        XmlNode node = xd.DocumentElement;
                        if (message.StartsWith("Action=Update")) addNode(node); else removeNode(node);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Pipe Error " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Starts one asynchronous read; readCallback calls read() again after each message is
        /// taken, which forms the read loop. Errors such as a missing or unconnected pipe are
        /// swallowed, so the loop never starts.
        /// </summary>
        void read()
        {
            try
            {
                // Each read gets a new zero-filled buffer, so the padding after the received bytes
                // can be trimmed off.
                PipeState ps = new PipeState();
                pipeClient.BeginRead(ps.buffer, 0, ps.buffer.Length, readCallback, ps);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread when a read completes.
        /// </summary>
        void readCallback(IAsyncResult result)
        {
            PipeState ps = (PipeState)result.AsyncState;
            int bytesRead;
            try
            {
                bytesRead = pipeClient.EndRead(result);
            }
            catch
            {
                // A failed EndRead, e.g. after stop() has closed or cleared the pipe, ends the
                // read loop.
                return;
            }
            if (bytesRead > 0)
            {
                // The whole buffer is decoded as UTF-16, and the zero padding decodes to '\0'
                // characters that TrimEnd removes; the 4096-byte buffer gives up to 2048
                // characters.
                string s = Encoding.Unicode.GetString(ps.buffer);
                message = s.TrimEnd('\0');
            }
            // Zero bytes means the host closed its end, which also ends the read loop for good.
            else return;
            // Blocks this thread until timer_Tick has taken the message, so the next read cannot
            // overwrite a message that is not yet dispatched.
            while (message != null)
            {
                Thread.Sleep(100);
            }
            read();
        }
        /// <summary>
        /// Runs on the UI thread, which dispatch needs because it touches the window and its
        /// controls.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            if (message != null)
            {
                string s = message;
                // Clearing the field before dispatching releases the waiting reader, which starts
                // the next read while this message is handled.
                message = null;
                dispatch(s);
            }
        }
        void stop()
        {
            // in case were stopped from the pipe rather than its own timer...
            if (timer.IsEnabled) timer.Stop();
            // Closing the pipe ends a pending read, and readCallback then stops the loop.
            if (pipeClient != null)
            {
                pipeClient.Close();
                pipeClient.Dispose();
                pipeClient = null;
            }
        }
        /// <summary>
        /// Builds the panel from scratch for a Bound message: an outer grid with the scrolling item
        /// grid, the total and two buttons. It then places and sizes the window from the rectangle,
        /// and earlier rows and nodes are dropped.
        /// </summary>
        void build(Rect r)
        {
            nodes = new List<XmlNode>();
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Outer layout: a star column plus a 200-wide column, then a star row for the items
            // and rows of 30 for the total, 40 for the buttons and 5 as bottom margin.
            grid.ColumnDefinitions.Add(getNewColumn(200));
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(getNewRow(30));
            grid.RowDefinitions.Add(getNewRow(40));
            grid.RowDefinitions.Add(getNewRow(5));
            window.Content = grid;
            dataGrid = new Grid();
            dataGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // Item columns: star for the name, 120 for the cost, 60 for the quantity combo and 30
            // for the remove button.
            dataGrid.ColumnDefinitions.Add(getNewColumn(120));
            dataGrid.ColumnDefinitions.Add(getNewColumn(60));
            dataGrid.ColumnDefinitions.Add(getNewColumn(30));
            ScrollViewer sv = new ScrollViewer();
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            sv.Content = dataGrid;
            // The scroller spans both outer columns in row 0, and horizontal scrolling is off so
            // the star name column fits the visible width.
            Grid.SetColumnSpan(sv, 2);
            grid.Children.Add(sv);
            window.Content = grid;
            window.Top = r.Top;
            window.Left = r.Left;
            window.Width = r.Width;
            window.Height = r.Height;
            // dataGrid has no row definitions yet, so the header becomes row 0, and it gets no
            // remove button.
            addRow("Item", "Cost", "Qty", null);
            totalTx = new TextBlock();
            totalTx.Text = "$0.00";
            totalTx.HorizontalAlignment = HorizontalAlignment.Right;
            // The total sits in column 0 of row 1; the buttons go in row 2, with Clear in column 0
            // and Order in column 1.
            addToGrid(grid, totalTx, 0, 1);
            var but = new Button();
            but.Height = 36;
            but.Width = 90;
            but.Content = "Clear";
            but.HorizontalAlignment = HorizontalAlignment.Right;
            but.Click += clear_Click;
            addToGrid(grid, but, 0, 2);
            but = new Button();
            but.Height = 36;
            but.Width = 90;
            but.Content = "Order";
            but.Click += order_Click;
            addToGrid(grid, but, 1, 2);
            
        }
        ColumnDefinition getNewColumn(double val)
        {
            ColumnDefinition cd = new ColumnDefinition();
            cd.Width = new GridLength(val);
            return cd;
        }
        RowDefinition getNewRow(double val)
        {
            RowDefinition rd = new RowDefinition();
            rd.Height = new GridLength(val);
            return rd;
        }
        /// <summary>
        /// Quantity choices run from 1 to 20, so 20 is the most a row can hold.
        /// </summary>
        ComboBox getCombo()
        {
            ComboBox cb = new ComboBox();
            for (int i = 1; i < 21; i++) cb.Items.Add(i);
            // Selecting 1 before the handler is attached keeps setTotalCost from running for a
            // combo not yet in the grid.
            cb.SelectedIndex = 0;
            cb.SelectionChanged += cb_SelectionChanged;
            return cb;
        }

        void cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            setTotalCost();
        }
        /// <summary>
        /// Appends a row at the index equal to the current row-definition count, so the first call
        /// makes the header row 0 and later calls make data rows 1, 2 and so on.
        /// </summary>
        void addRow(string name, string cost, string qty, Button removeButton)
        {
            int row = dataGrid.RowDefinitions.Count;
            // add definition...
            var rd = new RowDefinition();
            rd.Height = new GridLength(25);
            dataGrid.RowDefinitions.Add(rd);
            addToGrid(dataGrid, newTextBlock(name), 0, row);
            addToGrid(dataGrid, newTextBlock(cost), 1, row);

            // Data rows get a quantity combo, so qty is only shown for the header.
            if (row > 0)
                addToGrid(dataGrid, getCombo(), 2, row);
            else
                addToGrid(dataGrid, newTextBlock(qty), 2, row);

            if (removeButton!=null)
                addToGrid(dataGrid, removeButton, 3, row);
        }
        /// <summary>
        /// Handles an Update: reads the Name and Cost child elements, the last one winning if
        /// repeated. It adds a new row with quantity 1 or raises the quantity of the row with that
        /// name, and a node lacking either element is stored but changes nothing.
        /// </summary>
        void addNode(XmlNode node)
        {
            nodes.Add(node);
            string name = null;
            string cost = null;
            foreach (XmlNode xn in node.ChildNodes)
            {
                if (xn.Name == "Name") name = xn.InnerText;
                if (xn.Name == "Cost") cost = xn.InnerText;
            }
            if (name != null && cost != null)
            {
                // does name exist in a row...
                int row = getRow(name);
                // A new row gets its total here; an existing row's total is refreshed by its
                // combo's SelectionChanged.
                if (row < 0)
                {
                    addRow(name, cost, "1", newRemoveButton());
                    setTotalCost();
                }
                else
                {
                    // add one to the row combo...
                    addToRow(row);
                }
            }
        }
        /// <summary>
        /// Raises the quantity combo in the given row by one, e.g. 3 becomes 4; setting
        /// SelectedItem raises SelectionChanged, which updates the total.
        /// </summary>
        void addToRow(int row)
        {
            for (int i = 0; i < dataGrid.Children.Count; i++)
            {
                if (dataGrid.Children[i].GetType() != typeof(ComboBox)) continue;
                ComboBox cb = (ComboBox)dataGrid.Children[i];
                if (Grid.GetRow(cb) != row) continue;
                int val = (int)cb.SelectedItem;
                val++;
                // An increment past the combo's highest value is not applied.
                if (cb.Items.Contains(val)) cb.SelectedItem = val;
            }
        }
        /// <summary>
        /// Lowers the row's quantity by one, e.g. 3 becomes 2; when it would drop to 0 the loop
        /// ends without returning and the whole row is removed.
        /// </summary>
        void removeFromRow(int row)
        {
            // find the combo for the row...
            for (int i = 0; i < dataGrid.Children.Count; i++)
            {
                if (dataGrid.Children[i].GetType() != typeof(ComboBox)) continue;
                ComboBox cb = (ComboBox)dataGrid.Children[i];
                if (Grid.GetRow(cb) != row) continue;
                int val = (int)cb.Items[cb.SelectedIndex];
                val--;
                if (val > 0) { cb.SelectedItem = val; return; }
            }
            // if get here need to remove the whole row...
            removeRow(row);
        }
        /// <summary>
        /// Handles a Remove: looks up the row by Name and takes one off its quantity. A name with
        /// no row, or a node without both Name and Cost, is ignored, and Cost is required but never
        /// compared.
        /// </summary>
        void removeNode(XmlNode node)
        {
            nodes.Add(node);
            string name = null;
            string cost = null;
            foreach (XmlNode xn in node.ChildNodes)
            {
                if (xn.Name == "Name") name = xn.InnerText;
                if (xn.Name == "Cost") cost = xn.InnerText;
            }
            if (name != null && cost != null)
            {
                // does name exist in a row...
                int row = getRow(name);
                if (row > -1)
                {
                    // remove one from combo...
                    removeFromRow(row);
                }
            }
        }
        /// <summary>
        /// Returns the row of the first column-0 block whose text equals name exactly, or -1 if
        /// none does. Column 0 holds only TextBlocks, including the header's "Item" in row 0.
        /// </summary>
        int getRow(string name)
        {
            for (int i = 0; i < dataGrid.Children.Count; i++)
            {
                UIElement ui = dataGrid.Children[i];
                if (Grid.GetColumn(ui) != 0) continue;
                else
                {
                    if (((TextBlock)ui).Text == name)
                    {
                        return Grid.GetRow(ui);
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Removes every data row and its controls, keeps the header and resets the total.
        /// </summary>
        void clear_Click(object sender, RoutedEventArgs e)
        {
            // clear the row definitions...
            for (int i = dataGrid.RowDefinitions.Count - 1; i > 0; i--)
            {
                // The loop stops above index 0, so the header's definition stays.
                dataGrid.RowDefinitions.RemoveAt(i);
            }
            // clear non-row 0 children...
            for (int i = dataGrid.Children.Count - 1; i > 0; i--)
            {
                // The loop stops before child 0, the header's name block added first in build; the
                // other header children are skipped by their row.
                UIElement ui = dataGrid.Children[i];
                if (Grid.GetRow(ui) == 0) continue;
                dataGrid.Children.RemoveAt(i);
            }
            setTotalCost();
        }
        /// <summary>
        /// Sends the host the current rows as XML; any failure, including a pipe that is closed or
        /// never connected, shows a message box.
        /// </summary>
        void order_Click(object sender, RoutedEventArgs e)
        {
            // Hands the host "Action=Order <Order><Item><Name/><Cost/><Qty/></Item>...</Order>",
            // one Item for each data row.
            string[] tags = { "Name", "Cost", "Qty" };
            try
            {
                XmlDocument xd = new XmlDocument();
                XmlNode order = xd.AppendChild(xd.CreateElement("Order"));
                for (int row = 1; row < dataGrid.RowDefinitions.Count; row++)
                {
                    XmlNode item = order.AppendChild(xd.CreateElement("Item"));
                    // A row's children stand in column order: name, cost, combo, remove button.
                    foreach (UIElement ui in dataGrid.Children)
                    {
                        int col = Grid.GetColumn(ui);
                        if (Grid.GetRow(ui) != row || col > 2) continue;
                        XmlNode xn = item.AppendChild(xd.CreateElement(tags[col]));
                        // Columns 0 and 1 are TextBlocks and column 2 is the quantity combo, whose
                        // selected number becomes the Qty text.
                        xn.InnerText = col < 2 ? ((TextBlock)ui).Text : ((ComboBox)ui).SelectedItem.ToString();
                    }
                }
                byte[] data = Encoding.Unicode.GetBytes("Action=Order " + xd.OuterXml);
                // Writes UTF-16 bytes, the same encoding readCallback decodes.
                pipeClient.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Pipe Error " + ex.Message);
            }
        }
        /// <summary>
        /// The button's row is read at click time, and removeRow renumbers rows, so the value is
        /// still current after earlier removals.
        /// </summary>
        void remove_Click(object sender, RoutedEventArgs e)
        {
            Button but = (Button)sender;
            int row = Grid.GetRow(but);
            removeRow( row );
        }
        /// <summary>
        /// Removes a row's controls and shifts every later row up by one. For example, with rows 0
        /// header, 1 Tea, 2 Cake and 3 Milk, removing 2 deletes Cake's controls, moves Milk to row
        /// 2 and leaves three definitions, so row indexes stay equal to definition indexes.
        /// </summary>
        void removeRow(int row)
        {
            // remove ui elements for this row...
            for (int i = dataGrid.Children.Count - 1; i > 0; i--)
            {
                UIElement ui = dataGrid.Children[i];
                // Going backwards lets Remove take children without skipping the next one; child
                // 0, the header's name block, is never visited.
                if (Grid.GetRow(ui) == row) dataGrid.Children.Remove(ui);
            }
            // reset the rows below...
            if (row > 0)
            {
                foreach (UIElement ui in dataGrid.Children)
                {
                    int r = Grid.GetRow(ui);
                    if (r > row) Grid.SetRow(ui, r - 1);
                }
            }
            // All data row definitions are 25 high, so which index is removed does not change the
            // layout.
            dataGrid.RowDefinitions.RemoveAt(row);
            setTotalCost();
        }
        /// <summary>
        /// Sums cost times quantity over the data rows and shows the result in totalTx. For
        /// example, "$2.50" with 3 plus "1.25" with 2 gives 10, shown in the current culture's
        /// currency format with two decimals.
        /// </summary>
        void setTotalCost()
        {
            double val = 0;
            for (int i = 1; i < dataGrid.RowDefinitions.Count; i++)
            {
                double price = 0;
                double quantity = 0;
                foreach (UIElement ui in dataGrid.Children)
                {
                    if (Grid.GetRow(ui) != i) continue;
                    if (Grid.GetColumn(ui) == 1)
                    {
                        try
                        {
                            TextBlock tb = (TextBlock)ui;
                            // The host writes costs with a '.' decimal point, so they are parsed
                            // with the invariant culture once any leading '$' is removed; on
                            // failure the price counts as 0.
                            price = double.Parse(tb.Text.TrimStart('$'), CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error " + ex.Message);
                        }
                    } else if (Grid.GetColumn(ui)==2)
                    {
                        try
                        {
                            ComboBox cb = (ComboBox)ui;
                            // A failed read leaves quantity 0, so that row adds nothing.
                            quantity = (int)cb.SelectedItem;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error " + ex.Message);
                        }
                    }
                }
                val += (price * quantity);
            }
            totalTx.Text = String.Format("{0:C2}",val);
        }
        TextBlock newTextBlock(string s)
        {
            TextBlock tb = new TextBlock();
            tb.Text = s;
            return tb; 
        }
        /// <summary>
        /// Builds the round X button for column 3; its click goes to remove_Click.
        /// </summary>
        Button newRemoveButton()
        {
            Button bu = new Button();
            bu.Height = 24;
            bu.Width = 24;
            bu.Background = new RadialGradientBrush(Colors.Black, Colors.OrangeRed);
            TextBlock tb = new TextBlock();
            tb.Text = "X";
            tb.FontWeight = FontWeights.ExtraBlack;
            tb.Foreground = new SolidColorBrush(Colors.White);
            bu.Content = tb;
            bu.Click += remove_Click;
            return bu;
        }
        /// <summary>
        /// Sets the attached column and row before adding the control; every row and column lookup
        /// in this class relies on them.
        /// </summary>
        void addToGrid(Grid g, UIElement ui, int col, int row)
        {
            Grid.SetColumn(ui, col);
            Grid.SetRow(ui, row);
            g.Children.Add(ui);
        }
    }
}
