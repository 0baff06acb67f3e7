/*
 * Dialog that collects UDP node entries in an editable grid, filled by hand, by importing a
 * semicolon-separated file, or by a timed network search over three discovery services. Imported
 * and discovered entries pass through addNode, which keeps only IPv4 hosts with a positive remote
 * port. addNode adds rows through gridAddRows, which marshals replies from receive threads onto
 * the grid's thread. A search lasts while the timer advances the progress bar; the final tick then
 * tears the discovery objects down and re-enables the controls. Only when the dialog closes with
 * OK are the grid rows validated again and appended to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace Calderix.Communication {
  public class NewUdpNodesForm : Form {
    /// <summary>
    /// Caller-owned list; the form only appends to it, and only in NewUdpNodesForm_FormClosed.
    /// </summary>
    private List<ComNodeInfo> nodeList;
    /// <summary>
    /// The three discovery fields are non-null only between buttonSearch_Click and the timer tick
    /// that ends the search.
    /// </summary>
    private OptocoreDiscovery optocoreDiscovery;
    private UdpNodeDiscovery udpNodeDiscovery;
    private Srvloc srvloc;
    private IContainer components;
    private Button buttonCancel;
    private Button buttonOk;
    private SplitContainer split;
    private Button buttonImport;
    private Button buttonSearch;
    private ProgressBar progressSearch;
    private System.Windows.Forms.Timer timerSearch;
    private OpenFileDialog importCsvDialog;
    /// <summary>
    /// Grid and columns are built in code on Load rather than in InitializeComponent; the column
    /// fields are later used to look up cell indexes.
    /// </summary>
    DataGridView grid = new DataGridView();
    ContextMenuStrip contextMenu = new ContextMenuStrip();
    DataGridViewTextBoxColumn cnRemoteHost = new DataGridViewTextBoxColumn();
    DataGridViewTextBoxColumn cnRemotePort = new DataGridViewTextBoxColumn();
    DataGridViewTextBoxColumn cnLocalPort = new DataGridViewTextBoxColumn();
    DataGridViewTextBoxColumn cnDescription = new DataGridViewTextBoxColumn();

    /// <summary>
    /// The list is kept by reference, so rows accepted on close show up in the caller's list after
    /// ShowDialog returns.
    /// </summary>
    public NewUdpNodesForm(List<ComNodeInfo> nodeList) {
      this.nodeList = nodeList;

      InitializeComponent();
    }

    private void NewUdpNodesForm_Load(object sender, EventArgs e) {
      // initGrid must run first because it parents the grid to split.Panel1, created by
      // InitializeComponent; the columns and context menu attach to the grid afterwards.
      initGrid();
      initColumns();
      initContextMenu();
    }

    private void initGrid() {
      grid.AutoSize = true;
      grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
      grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
      grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
      grid.Dock = DockStyle.Fill;
      grid.AllowDrop = false;
      // With adding enabled, the grid keeps an empty new-row placeholder; deletion skips it, and
      // FormClosed drops it because its empty host fails validation.
      grid.AllowUserToAddRows = true;
      grid.AllowUserToDeleteRows = true;
      grid.BackgroundColor = SystemColors.Window;
      grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
      grid.MultiSelect = true;
      grid.AllowUserToOrderColumns = true;
      grid.RowHeadersVisible = true;
      grid.AllowUserToResizeRows = false;
      grid.AllowUserToResizeColumns = true;
      grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
      grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      grid.MouseClick += new MouseEventHandler(grid_MouseClick);
      grid.Parent = split.Panel1;
    }

    private void grid_MouseClick(object sender, MouseEventArgs e) {
      if (e.Button == MouseButtons.Right) {
        contextMenu.Show(grid, e.Location);
      }
    }

    private void initContextMenu() {
      ToolStripItem item = new ToolStripMenuItem("Delete selected rows");
      item.Click += new EventHandler(menuItemDelete_Click);

      contextMenu.Items.Add(item);
    }

    /// <summary>
    /// Distinct rows are gathered from the selected cells before any removal, so SelectedCells is
    /// not changed while it is enumerated. With selected cells in rows 2, 2 and 5, rows 2 and 5 are
    /// each removed once; the new-row placeholder is never removed.
    /// </summary>
    private void menuItemDelete_Click(object sender, EventArgs e) {
      List<DataGridViewRow> rowsToDelete = new List<DataGridViewRow>();
      foreach (DataGridViewCell cell in grid.SelectedCells) {
        DataGridViewRow row = grid.Rows[cell.RowIndex];
        if (!rowsToDelete.Contains(row) && !row.IsNewRow) {
          rowsToDelete.Add(row);
        }
      }

      foreach (DataGridViewRow row in rowsToDelete) {
        grid.Rows.Remove(row);
      }
    }

    /// <summary>
    /// Fill weights 80, 40, 40 and 100 split the width in that ratio, so the description column
    /// gets 100/260 of it. The column order set here is the value order gridAddRows relies on:
    /// host, remote port, local port, description.
    /// </summary>
    private void initColumns() {
      cnRemoteHost.HeaderText = "IP Address";
      cnRemoteHost.FillWeight = 80.0f;
      cnRemoteHost.MinimumWidth = 80;
      cnRemotePort.HeaderText = "Remote Port";
      cnRemotePort.FillWeight = 40.0f;
      cnRemotePort.MinimumWidth = 40;
      cnLocalPort.HeaderText = "Local Port";
      cnLocalPort.FillWeight = 40.0f;
      cnLocalPort.MinimumWidth = 40;
      cnDescription.HeaderText = "Description";
      cnDescription.FillWeight = 100.0f;
      cnDescription.MinimumWidth = 100;

      DataGridViewColumn[] columns = { cnRemoteHost, cnRemotePort, cnLocalPort, cnDescription };
      foreach (DataGridViewColumn column in columns) {
        column.ReadOnly = false;
        column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
      }
      grid.Columns.AddRange(columns);
    }

    /// <summary>
    /// Runs after the dialog has closed; only the OK result copies rows into nodeList, while Cancel
    /// discards every edit.
    /// </summary>
    private void NewUdpNodesForm_FormClosed(object sender, FormClosedEventArgs e) {
      // Are there any changes?
      if (DialogResult == DialogResult.OK) {
        // Yes, process grid items
        foreach (DataGridViewRow row in grid.Rows) {
          // A row whose host or remote port fails to convert is skipped by the outer catch, so one
          // bad row does not stop the rest.
          try {
            String ipAddress = validateIpAddress((String)row.Cells[cnRemoteHost.Index].Value);
            // Convert.ToUInt16 limits the port to 0..65535; an empty cell converts to 0 and the
            // row is then rejected by the remotePort > 0 test.
            int remotePort = Convert.ToUInt16(row.Cells[cnRemotePort.Index].Value);
            int localPort = 0;
            // Local port is optional: a missing or invalid value leaves it at 0.
            try {
              localPort = Convert.ToUInt16(row.Cells[cnLocalPort.Index].Value);
            }
            catch { }

            String description = "";
            try {
              // A null cell yields a null description; the catch only resets it to empty when the
              // cast itself fails.
              description = (String)row.Cells[cnDescription.Index].Value;
            } catch {
              description = "";
            }
            // Same acceptance rule as addNode: a host that validateIpAddress accepted as IPv4 and
            // a positive remote port.
            if (ipAddress != null && remotePort > 0) {
              UdpComNodeInfo udpComNodeInfo = new UdpComNodeInfo(ipAddress, remotePort, localPort);
              udpComNodeInfo.Description = description;
              nodeList.Add(udpComNodeInfo);
            }
          }
          catch { }
        }
      }
    }

    /// <summary>
    /// Runs on every timer tick; with Maximum 25 the bar climbs from 0 to 25 and the following tick
    /// ends the search.
    /// </summary>
    private void timerSearch_Tick(object sender, EventArgs e) {
      if (progressSearch.Value == progressSearch.Maximum) {
        timerSearch.Stop();

        // Handlers are detached and the objects closed and cleared, so late replies no longer
        // reach addNode and the next search creates fresh instances.
        srvloc.ServiceReply -= srvloc_ServiceReply;
        srvloc.Close();
        srvloc = null;

        optocoreDiscovery.Close();
        optocoreDiscovery.ServiceReply -= optocoreDiscovery_ServiceReply;
        optocoreDiscovery = null;

        udpNodeDiscovery.Close();
        udpNodeDiscovery.ServiceReply -= udpNodeDiscovery_ServiceReply;
        udpNodeDiscovery = null;

        progressSearch.Value = 0;
        progressSearch.Visible = false;

        buttonSearch.Enabled = true;
        buttonImport.Enabled = true;
        split.Panel1.Enabled = true;
      }
      else {
        progressSearch.Value++;
      }
    }

    /// <summary>
    /// The controls stay disabled until timerSearch_Tick ends the search, so no second search can
    /// start and the grid cannot be edited while the discovery objects exist.
    /// </summary>
    private void buttonSearch_Click(object sender, EventArgs e) {
      buttonSearch.Enabled = false;
      buttonImport.Enabled = false;
      split.Panel1.Enabled = false;
      progressSearch.Value = 0;
      progressSearch.Visible = true;
      timerSearch.Start();

      // Each ServiceReply handler is attached before Request is sent, so replies to that request
      // reach addNode.
      srvloc = new Srvloc();
      srvloc.Open();
      srvloc.ServiceReply += new SrvlocEventHandler(srvloc_ServiceReply);
      srvloc.Request();

      optocoreDiscovery = new OptocoreDiscovery();
      optocoreDiscovery.ServiceReply += new OptocoreDiscoveryEventHandler(optocoreDiscovery_ServiceReply);
      optocoreDiscovery.Open();
      optocoreDiscovery.Request();

      udpNodeDiscovery = new UdpNodeDiscovery();
      udpNodeDiscovery.ServiceReply += new UdpNodeDiscoveryEventHandler(udpNodeDiscovery_ServiceReply);
      udpNodeDiscovery.Open();
      udpNodeDiscovery.Request();
    }

    /// <summary>
    /// Discovered nodes get local port 0, the same value used when no local port is given.
    /// </summary>
    private void optocoreDiscovery_ServiceReply(object sender, OptocoreDiscoveryEventArgs e) {
      addNode(e.IpAddress, e.Port, 0, e.Description);
    }

    private void udpNodeDiscovery_ServiceReply(object sender, UdpNodeDiscoveryEventArgs e) {
      addNode(e.IpAddress, e.Port, 0, e.Description);
    }

    /// <summary>
    /// A reply without an x-calderix-port entry, or with a port outside 0..65535, throws and is
    /// dropped. The product entry is optional and becomes the description.
    /// </summary>
    private void srvloc_ServiceReply(object sender, SrvlocEventArgs e) {
      try {
        int port = Convert.ToUInt16(e.Vars["x-calderix-port"]);
        String description = "";
        if (e.Vars.ContainsKey("x-calderix-product")) {
          description = e.Vars["x-calderix-product"];
        }

        addNode(e.IpAddress, port, 0, description);
      }
      catch { }
    }


    /// <summary>
    /// Runs when the user confirms a file in the dialog; addLine silently drops bad lines, so a
    /// message box appears only when the file itself cannot be read.
    /// </summary>
    private void importCsvDialog_FileOk(object sender, CancelEventArgs e) {
      try {
        foreach (string s in File.ReadAllLines(importCsvDialog.FileName)) {
          addLine(s);
        }
      }
      catch (Exception ex) {
        MessageBox.Show(ex.Message);
      }
    }

    delegate void GridAddDelegate(object[] data);
    /// <summary>
    /// When called off the UI thread, as discovery replies are, the method re-posts itself with
    /// BeginInvoke and returns without waiting. On the UI thread it adds one row whose values
    /// follow the column order from initColumns.
    /// </summary>
    private void gridAddRows(object[] data) {
      try {
        if (grid.InvokeRequired) {
          // The data array is wrapped in another object array so it arrives as the one parameter
          // instead of being spread into four arguments.
          grid.BeginInvoke(new GridAddDelegate(gridAddRows), new object[] { data });
        }
        else {
          grid.Rows.Add(data);
        }
      }
      catch { }
    }

    private void addLine(String s /* from Csv-File */) {
      try {
        String[] items = s.Split(new Char[] { ';' });
        if (items.Length < 2) {
          return;
        }

        String remoteHost = items[0].Trim();
        int remotePort = Convert.ToUInt16(items[1].Trim());
        int localPort = 0;
        String description = "";
        if (items.Length > 2) {
          localPort = Convert.ToUInt16(items[2].Trim());
        }
        if (items.Length > 3) {
          description = items[3].Trim();
        }

        addNode(remoteHost, remotePort, localPort, description);
      }
      catch { }
    }

    /// <summary>
    /// Shared by CSV import and all discovery replies; a non-IPv4 host or a remote port of 0 adds
    /// no row.
    /// </summary>
    private void addNode(String remoteHost, int remotePort, int localPort, String description) {
      remoteHost = validateIpAddress(remoteHost);
      if (remoteHost != null && remotePort > 0) {
        gridAddRows(new object[] { remoteHost, remotePort, localPort, description });
      }
    }

    /// <summary>
    /// Returns the text IPAddress.ToString gives for a parsed IPv4 address, or null when parsing
    /// fails or the address is IPv6.
    /// </summary>
    private String validateIpAddress(String ipAddress) {
      IPAddress outIpAddress;
      if (IPAddress.TryParse(ipAddress, out outIpAddress)) {
        if (outIpAddress.AddressFamily == AddressFamily.InterNetwork) {
          ipAddress = outIpAddress.ToString();
        }
        else {
          ipAddress = null;
        }
      }
      else {
        ipAddress = null;
      }

      return ipAddress;
    }

    private void buttonImport_Click(object sender, EventArgs e) {
      importCsvDialog.ShowDialog();
    }

    /// <summary>
    /// Also closes any discovery still open, which is the case when the dialog is closed during a
    /// search before the timer finishes it.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      srvloc?.Close();
      optocoreDiscovery?.Close();
      udpNodeDiscovery?.Close();
      base.Dispose(disposing);
    }

    /// <summary>
    /// The buttons sit in split.Panel2, whose height stays fixed; Panel1 is left empty for
    /// initGrid. OK and Cancel set DialogResult, which NewUdpNodesForm_FormClosed reads, and the
    /// timer interval is left at its default.
    /// </summary>
    private void InitializeComponent() {
      components = new Container();
      buttonCancel = new Button();
      buttonOk = new Button();
      split = new SplitContainer();
      buttonImport = new Button();
      buttonSearch = new Button();
      progressSearch = new ProgressBar();
      timerSearch = new System.Windows.Forms.Timer(components);
      importCsvDialog = new OpenFileDialog();
      ((ISupportInitialize)split).BeginInit();
      split.Panel2.SuspendLayout();
      split.SuspendLayout();
      this.SuspendLayout();
      // buttonCancel
      buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      buttonCancel.DialogResult = DialogResult.Cancel;
      buttonCancel.Location = new Point(554, 27);
      buttonCancel.Name = "buttonCancel";
      buttonCancel.Size = new Size(75, 23);
      buttonCancel.TabIndex = 0;
      buttonCancel.Text = "Cancel";
      buttonCancel.UseVisualStyleBackColor = true;
      // buttonOk
      buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      buttonOk.DialogResult = DialogResult.OK;
      buttonOk.Location = new Point(473, 27);
      buttonOk.Name = "buttonOk";
      buttonOk.Size = new Size(75, 23);
      buttonOk.TabIndex = 1;
      buttonOk.Text = "OK";
      buttonOk.UseVisualStyleBackColor = true;
      // split
      split.BorderStyle = BorderStyle.FixedSingle;
      split.Dock = DockStyle.Fill;
      split.FixedPanel = FixedPanel.Panel2;
      split.Location = new Point(0, 0);
      split.Name = "split";
      split.Orientation = Orientation.Horizontal;
      split.Panel2.Controls.Add(progressSearch);
      split.Panel2.Controls.Add(buttonImport);
      split.Panel2.Controls.Add(buttonSearch);
      split.Panel2.Controls.Add(buttonOk);
      split.Panel2.Controls.Add(buttonCancel);
      split.Size = new Size(642, 364);
      split.SplitterDistance = 297;
      split.TabIndex = 2;
      // buttonImport
      buttonImport.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      buttonImport.Location = new Point(11, 27);
      buttonImport.Name = "buttonImport";
      buttonImport.Size = new Size(75, 23);
      buttonImport.TabIndex = 3;
      buttonImport.Text = "Import CSV";
      buttonImport.UseVisualStyleBackColor = true;
      buttonImport.Click += new EventHandler(buttonImport_Click);
      // buttonSearch
      buttonSearch.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      buttonSearch.Location = new Point(92, 27);
      buttonSearch.Name = "buttonSearch";
      buttonSearch.Size = new Size(75, 23);
      buttonSearch.TabIndex = 2;
      buttonSearch.Text = "Search";
      buttonSearch.UseVisualStyleBackColor = true;
      buttonSearch.Click += new EventHandler(buttonSearch_Click);
      // progressSearch
      progressSearch.Location = new Point(173, 27);
      progressSearch.Maximum = 25;
      progressSearch.Name = "progressSearch";
      progressSearch.Size = new Size(100, 23);
      progressSearch.TabIndex = 4;
      progressSearch.Visible = false;
      // timerSearch
      timerSearch.Tick += new EventHandler(timerSearch_Tick);
      // importCsvDialog
      importCsvDialog.Filter = "CSV Files|*.csv|All Files|*.*";
      importCsvDialog.FileOk += new CancelEventHandler(importCsvDialog_FileOk);
      // NewUdpNodesForm
      AcceptButton = buttonOk;
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      CancelButton = buttonCancel;
      ClientSize = new Size(642, 364);
      this.Controls.Add(split);
      MaximizeBox = false;
      MinimizeBox = false;
      this.Name = "NewUdpNodesForm";
      ShowIcon = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      this.Text = "Add UDP Nodes";
      FormClosed += new FormClosedEventHandler(NewUdpNodesForm_FormClosed);
      Load += new EventHandler(NewUdpNodesForm_Load);
      split.Panel2.ResumeLayout(false);
      ((ISupportInitialize)split).EndInit();
      split.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
