/*
 * Builds a setup window where the user picks an install folder and two shortcut options, then runs
 * the install action on a separate STA thread while the window stays responsive. Main creates the
 * form with a per-user default folder and Program.Install as that action. Install writes an
 * embedded launcher resource into the folder as an executable, and for each checked option it
 * saves a shell link made through COM. In the form, the busy flag blocks closing while work runs,
 * and the complete flag turns the Install button into one that closes. PillButton draws the
 * capsule buttons from its hover, press and default state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Keeps its controls as fields so Install can disable and relabel them later. The constructor
/// needs an embedded icon and two artwork resources and throws InvalidOperationException if any of
/// those streams is missing, so the form is never shown without them.
/// </summary>
internal sealed class SetupForm : Form {
    /// <summary>
    /// Shared by the constructor and MakeButton; Shell is also the text box background and
    /// PanelColor the secondary button fill.
    /// </summary>
    private static readonly Color Shell = ColorTranslator.FromHtml("#09090e");
    private static readonly Color PanelColor = ColorTranslator.FromHtml("#14141c");
    private static readonly Color Muted = ColorTranslator.FromHtml("#a8a8b8");
    private static readonly Color Accent = ColorTranslator.FromHtml("#8b5cf6");
    private readonly Icon brandIcon;
    /// <summary>
    /// Called with the trimmed folder text, the Start menu flag and the desktop flag, on a worker
    /// thread; whatever it throws ends up in the status label.
    /// </summary>
    private readonly Action<string,bool,bool> installAction;
    private readonly TextBox folder;
    private readonly Button browse;
    private readonly Button install;
    private readonly Button cancel;
    private readonly CheckBox startMenu;
    private readonly CheckBox desktop;
    private readonly Label status;
    private readonly Label heading;
    private readonly Label description;
    private readonly ProgressBar progress;
    /// <summary>
    /// Set from the start of Install until its finally block; the FormClosing handler cancels any
    /// close while it is true.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only after a successful run; the next Install click then just closes the form.
    /// </summary>
    private bool complete;
    /// <summary>
    /// The return value is an HRESULT, and zero means success; the value travels by reference
    /// together with its byte size.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);

    /// <summary>
    /// Runs after each native handle creation, so the attribute is reapplied if the handle is ever
    /// recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        int preference=1;
        // Ask for attribute 20 first. A nonzero return is a failed HRESULT, and only then is the
        // same value sent as attribute 19. The second result is ignored, so if both fail the
        // window keeps its default frame.
        if (DwmSetWindowAttribute(Handle,20,ref preference,sizeof(int))!=0) {
            DwmSetWindowAttribute(Handle,19,ref preference,sizeof(int));
        }
    }

    /// <summary>
    /// The icon is a clone the form owns, so it is released only on the disposing path, after the
    /// base class has disposed the controls.
    /// </summary>
    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        if (disposing && brandIcon!=null) {
            brandIcon.Dispose();
        }
    }

    internal SetupForm(string initialFolder, Action<string,bool,bool> installAction) {
        this.installAction=installAction;
        Text="Vanta Setup";
        // The form keeps only the clone; the source icon and the resource stream are disposed when
        // these using blocks end.
        using (Stream iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("brand-icon")) {
            if (iconStream==null) {
                throw new InvalidOperationException("The installer is missing its application icon.");
            }
            using (Icon source=new Icon(iconStream)) {
                brandIcon=(Icon)source.Clone();
            }
        }
        Icon=brandIcon;
        Font=new Font("Segoe UI",10F);
        BackColor=Shell; ForeColor=Color.FromArgb(242,242,248); RightToLeft=RightToLeft.No; RightToLeftLayout=false;
        // Pixel sizes below are laid out for 96 DPI and scaled by the screen's ratio; at 144 DPI
        // the 760 by 620 client area becomes 1140 by 930.
        AutoScaleDimensions=new SizeF(96F,96F); AutoScaleMode=AutoScaleMode.Dpi;
        ClientSize=new Size(760,620); MinimumSize=new Size(736,610); StartPosition=FormStartPosition.CenterScreen; MaximizeBox=false;

        // At 96 DPI the client height is 620, and minus 64 of padding leaves 556. The fixed rows
        // take 100+86+173+65+48 = 472, so the percent row holding status and progress gets 84.
        TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(32),ColumnCount=1,RowCount=6};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,86F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,173F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,65F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,48F));
        Controls.Add(root);

        // Brand artwork takes the stretching left column, and the right column stays 120 wide.
        TableLayoutPanel top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120F));
        FlowLayoutPanel leftBrand=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=Padding.Empty};
        // Artwork throws when its resource is missing, which aborts the constructor.
        leftBrand.Controls.Add(Artwork("brand-lockup",new Size(270,40),"Vanta"));
        leftBrand.Controls.Add(new Label{Text="1.0.0-beta.6",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,10,0,0)});
        top.Controls.Add(leftBrand,0,0);
        FlowLayoutPanel rightBrand=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,8,0,0)};
        rightBrand.Controls.Add(new Label{Text="By",AutoSize=true,ForeColor=Muted,Margin=Padding.Empty});
        rightBrand.Controls.Add(Artwork("brand-norravik",new Size(112,38),"NorraVik"));
        top.Controls.Add(rightBrand,1,0);
        root.Controls.Add(top,0,0);

        TableLayoutPanel heroText=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,Margin=Padding.Empty};
        heading=new Label{Text="Install Vanta",AutoSize=true,Font=new Font("Segoe UI",19F,FontStyle.Bold),Margin=Padding.Empty};
        description=new Label{Text="Your games, ready in one place. Choose where to install the launcher.",AutoSize=true,ForeColor=Muted,Margin=new Padding(0,7,0,0)};
        heroText.Controls.Add(heading); heroText.Controls.Add(description);
        root.Controls.Add(heroText,0,1);

        // The label and the hint span both columns; the text box row is 42 high and the hint gets
        // whatever height remains.
        TableLayoutPanel pathPanel=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=PanelColor,Padding=new Padding(18),ColumnCount=2,RowCount=3,Margin=Padding.Empty};
        pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
        pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,108F));
        pathPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,30F));
        pathPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,42F));
        pathPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
        // The ampersand marks a mnemonic letter and is not drawn.
        Label pathLabel=new Label{Text="&Install location",AutoSize=true,Margin=Padding.Empty};
        pathPanel.Controls.Add(pathLabel,0,0); pathPanel.SetColumnSpan(pathLabel,2);
        folder=new TextBox{Text=initialFolder,Dock=DockStyle.Fill,BackColor=Shell,ForeColor=ForeColor,BorderStyle=BorderStyle.FixedSingle,AccessibleName="Install location",Margin=new Padding(0,5,12,0),TabIndex=0};
        browse=MakeButton("&Browse...",false); browse.TabIndex=1; browse.Click+=Browse;
        pathPanel.Controls.Add(folder,0,1); pathPanel.Controls.Add(browse,1,1);
        Label hint=new Label{Text="This folder is for Vanta only. Choose game download folders inside the launcher.",ForeColor=Muted,Dock=DockStyle.Fill,Padding=new Padding(0,10,0,0),AutoSize=false,Margin=Padding.Empty};
        pathPanel.Controls.Add(hint,0,2); pathPanel.SetColumnSpan(hint,2);
        root.Controls.Add(pathPanel,0,2);

        // WrapContents lets the two check boxes drop onto separate lines if the row gets too
        // narrow.
        FlowLayoutPanel choices=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,18,0,0),WrapContents=true,Margin=Padding.Empty};
        startMenu=new CheckBox{Text="&Start menu shortcut",Checked=true,AutoSize=true,Margin=new Padding(0,0,28,0),TabIndex=2};
        desktop=new CheckBox{Text="&Desktop shortcut",Checked=true,AutoSize=true,TabIndex=3};
        choices.Controls.Add(startMenu); choices.Controls.Add(desktop); root.Controls.Add(choices,0,3);

        TableLayoutPanel progressPanel=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,Margin=Padding.Empty};
        progressPanel.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
        progressPanel.RowStyles.Add(new RowStyle(SizeType.Absolute,12F));
        status=new Label{Text="Ready to install. Windows may request administrator permission.",Dock=DockStyle.Fill,ForeColor=Muted,AccessibleName="Installation status",AutoEllipsis=false};
        // Hidden until Install runs; marquee style because the action reports no progress amounts.
        progress=new ProgressBar{Dock=DockStyle.Fill,Style=ProgressBarStyle.Marquee,Visible=false,MarqueeAnimationSpeed=25};
        progressPanel.Controls.Add(status); progressPanel.Controls.Add(progress);
        root.Controls.Add(progressPanel,0,4);

        // Right-to-left flow puts the first added button, Install, at the right edge with Cancel
        // to its left.
        FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(0,9,0,0),Margin=Padding.Empty};
        install=MakeButton("&Install",true); install.TabIndex=4; install.Click+=Install;
        // Cancel is disabled while busy, and the FormClosing handler below also refuses closes
        // then.
        cancel=MakeButton("&Cancel",false); cancel.TabIndex=5; cancel.Click+=delegate { Close(); };
        buttons.Controls.Add(install); buttons.Controls.Add(cancel); root.Controls.Add(buttons,0,5);
        // Enter clicks Install and Escape clicks Cancel. Becoming the accept button calls
        // PillButton.NotifyDefault. On Shown, the caret goes to the end of the path text.
        AcceptButton=install; CancelButton=cancel; FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(busy) e.Cancel=true; }; Shown+=delegate{ folder.Focus(); folder.SelectionStart=folder.TextLength; };
    }

    /// <summary>
    /// Copies the image into a new Bitmap because an Image read from a stream needs that stream
    /// kept open, and this one is disposed when the using block ends. The Disposed handler frees
    /// the copy, since a PictureBox does not dispose its Image.
    /// </summary>
    private PictureBox Artwork(string resource,Size size,string name) {
        PictureBox picture=new PictureBox{Size=size,SizeMode=PictureBoxSizeMode.Zoom,AccessibleName=name,TabStop=false,Margin=Padding.Empty};
        using (Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
            if (stream==null) {
                throw new InvalidOperationException("The installer is missing its brand artwork.");
            }
            using (Image source=Image.FromStream(stream)) {
                picture.Image=new Bitmap(source);
            }
        }
        picture.Disposed+=delegate{ if(picture.Image!=null) picture.Image.Dispose(); };
        return picture;
    }

    /// <summary>
    /// The primary flag picks the Accent fill and PillButton's stronger hover, press and default
    /// colors. The width of 108 matches the Browse column in the path panel.
    /// </summary>
    private Button MakeButton(string text,bool primary) {
        return new PillButton(primary){Text=text,Width=108,Height=36,BackColor=primary?Accent:PanelColor,ForeColor=ForeColor,Cursor=Cursors.Hand,Margin=new Padding(8,0,0,0),UseVisualStyleBackColor=false};
    }

    /// <summary>
    /// The dialog starts at the current text only when that folder exists. Cancelling leaves the
    /// text unchanged.
    /// </summary>
    private void Browse(object sender,EventArgs e) {
        using (FolderBrowserDialog d=new FolderBrowserDialog{Description="Select the exact folder where Vanta will be installed.",ShowNewFolderButton=true}) {
            if (Directory.Exists(folder.Text)) d.SelectedPath=folder.Text;
            if (d.ShowDialog(this)==DialogResult.OK) folder.Text=d.SelectedPath;
        }
    }

    /// <summary>
    /// The inputs are read here, on the UI thread, before the worker starts, so the worker never
    /// touches controls. After the await, the code resumes on the UI thread through the Windows
    /// Forms synchronization context, so the updates below are safe to make.
    /// </summary>
    private async void Install(object sender,EventArgs e) {
        if (complete) { Close(); return; }
        // Only whitespace is trimmed; an empty string is passed to the action as it is.
        string selected=folder.Text.Trim(); bool menu=startMenu.Checked,desk=desktop.Checked;
        busy=true; folder.Enabled=browse.Enabled=startMenu.Enabled=desktop.Enabled=install.Enabled=cancel.Enabled=false; progress.Visible=true; status.ForeColor=Muted; status.Text="Installing Vanta. Please keep this window open.";
        try {
            // Bridges the worker thread to await. SetException makes the await rethrow the
            // action's exception into the catch below.
            TaskCompletionSource<bool> completion=new TaskCompletionSource<bool>();
            Thread worker=new Thread(delegate(){
                try {
                    installAction(selected,menu,desk);
                    completion.SetResult(true);
                } catch (Exception exception) {
                    completion.SetException(exception);
                }
            });
            // Shortcut creates a COM shell link, which needs STA. The apartment must be set before
            // Start, because SetApartmentState fails on a started thread.
            worker.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive once Main returns.
            worker.IsBackground=true;
            worker.Start();
            await completion.Task;
            // On success the Install button becomes Finish and Cancel is hidden; the next click
            // reaches the complete check at the top.
            complete=true;
            heading.Text="Vanta is installed";
            description.Text="Setup is complete. Your launcher is ready.";
            status.Text="Open Vanta from your shortcuts or the installation folder.\r\nYou can choose where to download your games inside the launcher.";
            install.Text="&Finish";
            cancel.Visible=false;
        } catch (Exception exception) {
            // The button keeps its Install text, so another click retries with whatever the inputs
            // hold by then.
            status.ForeColor=Color.FromArgb(255,166,166); status.Text="Installation could not finish. "+exception.Message;
            folder.Enabled=browse.Enabled=startMenu.Enabled=desktop.Enabled=true;
        } finally {
            // Runs after both outcomes; clearing busy lets the form close again.
            busy=false; progress.Visible=false; install.Enabled=cancel.Enabled=true;
        }
    }
}

/// <summary>
/// Does all its own drawing. The hover, press and default flags only choose colors in OnPaint, and
/// each handler that changes one invalidates the button.
/// </summary>
internal sealed class PillButton : Button {
    private readonly bool primary;
    private bool hovered,mousePressed,keyPressed,defaultButton;
    internal PillButton(bool primary){
        this.primary=primary;
        FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0;
        // UserPaint hands all drawing to OnPaint, ResizeRedraw repaints on every resize, and
        // double buffering avoids flicker.
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    }
    /// <summary>
    /// Joins two half-circles whose diameter is the shorter side, and CloseFigure adds the straight
    /// edges. For 108 by 36 the left arc covers x 0 to 36 and the right arc x 72 to 108. The caller
    /// disposes the path.
    /// </summary>
    private static GraphicsPath Capsule(RectangleF bounds){
        GraphicsPath path=new GraphicsPath(); float diameter=Math.Min(bounds.Width,bounds.Height);
        path.AddArc(bounds.X,bounds.Y,diameter,diameter,90F,180F); path.AddArc(bounds.Right-diameter,bounds.Y,diameter,diameter,270F,180F); path.CloseFigure(); return path; }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e);
        if (Width<=0 || Height<=0) return;
        // The region clips painting and mouse input to the capsule. The old region is disposed
        // only after the new one is set; zero sizes are skipped because they give no usable path.
        using (GraphicsPath path=Capsule(new RectangleF(0,0,Width,Height))) { Region previous=Region; Region=new Region(path); if (previous!=null) previous.Dispose(); }
    }
    /// <summary>
    /// The form calls this when the button gains or loses default status; it drives the light
    /// border on the primary button.
    /// </summary>
    public override void NotifyDefault(bool value) { base.NotifyDefault(value); defaultButton=value; Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered=true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered=false; Invalidate(); }
    /// <summary>
    /// Only the left button counts as a press, but a release of any button clears it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if(e.Button==MouseButtons.Left) mousePressed=true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); mousePressed=false; Invalidate(); }
    /// <summary>
    /// If capture moves elsewhere during a press, the button would otherwise stay drawn as pressed.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if(!Capture) mousePressed=false; Invalidate(); }
    /// <summary>
    /// Only Space draws the pressed look; Enter clicks without it.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if(e.KeyCode==Keys.Space) keyPressed=true; Invalidate(); }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if(e.KeyCode==Keys.Space) keyPressed=false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    /// <summary>
    /// The matching KeyUp would go to another control, so the key press is dropped here.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); keyPressed=false; Invalidate(); }
    /// <summary>
    /// Install disables buttons mid-click, so both press flags are reset.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); mousePressed=keyPressed=false; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        if (Width<2 || Height<2) return;
        // A mouse press looks pressed only while the pointer stays over the button; dragging off
        // shows it raised.
        bool pressed=keyPressed || (mousePressed && hovered);
        // Disabled beats every other state. Otherwise pressed beats hovered, and hovered beats
        // BackColor, in separate shades for primary and secondary buttons.
        Color fill=!Enabled
            ? Color.FromArgb(34,34,45)
            : primary ? pressed ? Color.FromArgb(113,66,210) : hovered ? Color.FromArgb(155,115,248) : BackColor
                      : pressed ? Color.FromArgb(32,32,46) : hovered ? Color.FromArgb(42,42,56) : BackColor;
        // A primary button that is not the default gets a border the same color as its fill, so no
        // outline shows.
        Color border=!Enabled ? Color.FromArgb(53,53,65) : primary && defaultButton ? Color.FromArgb(185,156,255) : primary ? fill : Color.FromArgb(69,69,88);
        // At 144 DPI the scale is 1.5, so the outline is inset 1.5 pixels and drawn with a
        // 1.5-pixel pen.
        float scale=e.Graphics.DpiX/96F;
        e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
        using (GraphicsPath path=Capsule(new RectangleF(scale,scale,Width-2*scale,Height-2*scale)))
        using (SolidBrush brush=new SolidBrush(fill)) using (Pen pen=new Pen(border,scale)) { e.Graphics.FillPath(brush,path); e.Graphics.DrawPath(pen,path); }
        // The dotted focus capsule sits 4 scaled pixels in and is skipped when the button is too
        // small to hold it.
        if (Focused && ShowFocusCues && Enabled) {
            float inset=4*scale;
            if (Width>2*inset && Height>2*inset) using (GraphicsPath path=Capsule(new RectangleF(inset,inset,Width-2*inset,Height-2*inset)))
            using (Pen pen=new Pen(Color.FromArgb(235,226,255),scale)) { pen.DashStyle=DashStyle.Dot; e.Graphics.DrawPath(pen,path); }
        }
        TextFormatFlags flags=TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter;
        // When keyboard cues are off the mnemonic underline is hidden; the ampersand is never
        // drawn either way.
        if (!ShowKeyboardCues) flags|=TextFormatFlags.HidePrefix;
        TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Enabled?ForeColor:Color.FromArgb(137,137,154),flags);
    }
}

// The Shell's link object, made through COM. Install runs on the form's STA worker for it.
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLink {}

/// <summary>
/// Install calls only SetPath and SetWorkingDirectory on it, and Save goes through the IPersistFile
/// cast.
/// </summary>
[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellLinkW {
    // The methods before SetPath are declared only to keep the vtable order. Install calls none
    // of them, so their buffers and structures are left as plain pointers.
    void GetPath(IntPtr file,int size,IntPtr findData,uint flags);
    void GetIDList(out IntPtr list);
    void SetIDList(IntPtr list);
    void GetDescription(IntPtr name,int size);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory(IntPtr folder,int size);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
    void GetArguments(IntPtr arguments,int size);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int showCommand);
    void SetShowCmd(int showCommand);
    void GetIconLocation(IntPtr iconPath,int size,out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath,int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath,int reserved);
    void Resolve(IntPtr window,int flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}

internal static class Program {
    // The per-user programs folder needs no administrator rights.
    internal static readonly string DefaultFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Vanta");

    // STA because Browse opens a FolderBrowserDialog on this thread.
    [STAThread]
    private static void Main() {
        // Must run before any control is created, so it comes before the form is built.
        Application.EnableVisualStyles();
        // Blocks until the form closes.
        Application.Run(new SetupForm(DefaultFolder,Install));
    }

    // Runs on the form's worker thread. A throw reaches the form and shows in its status line.
    internal static void Install(string folder,bool startMenu,bool desktop) {
        // Creates any missing parent folders and does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        string launcher=Path.Combine(folder,"Vanta.exe");
        // File.Create replaces an existing launcher, so running setup again over the same folder
        // overwrites it.
        using (Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher"))
        using (FileStream target=File.Create(launcher)) {
            source.CopyTo(target);
        }
        // Each shortcut is saved as the same file name in its folder, so a rerun replaces the
        // earlier shortcut.
        if (startMenu) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs),launcher,folder);
        if (desktop) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),launcher,folder);
    }

    /// <summary>
    /// Points the link at the launcher, uses the install folder as its working directory, and saves
    /// it into the given directory. The IPersistFile cast asks the same COM object for another
    /// interface.
    /// </summary>
    private static void Shortcut(string directory,string launcher,string folder) {
        IShellLinkW link=(IShellLinkW)new ShellLink();
        try {
            link.SetPath(launcher); link.SetWorkingDirectory(folder);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(Path.Combine(directory,"Vanta.lnk"),true);
        } finally {
            // Runs even if Save throws, so the COM reference is released on both paths.
            Marshal.ReleaseComObject(link);
        }
    }
}
