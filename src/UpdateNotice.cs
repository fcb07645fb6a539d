/*
 * A fixed-size dialog that shows the installed and latest versions with the release notes; it
 * closes with OK for Download update or Cancel for Later, and the caller acts on that result.
 */
namespace PublisherToPDF;
internal sealed class UpdateNotice:Form
{
 public UpdateNotice(UpdateManifest update,string installedVersion)
 {
  Icon=Branding.LoadIcon();
  Text="ElbeTor — Update available";ClientSize=new Size(700,390);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;
  Font=new Font("Segoe UI",10);BackColor=Color.FromArgb(7,21,34);ForeColor=Color.FromArgb(237,248,255);
  // Five rows: fixed heights of 50, 45 and 60 for the title, versions and instructions; a 100
  // percent row that gives the notes all remaining height; and a 50-pixel button row.
  var p=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),RowCount=5,ColumnCount=1};foreach(int height in new[]{50,45,60}) p.RowStyles.Add(new(SizeType.Absolute,height));p.RowStyles.Add(new(SizeType.Percent,100));p.RowStyles.Add(new(SizeType.Absolute,50));
  p.Controls.Add(new Label{Text="A new version is available",Font=new Font(Font,FontStyle.Bold),ForeColor=Color.FromArgb(57,204,255),Dock=DockStyle.Fill},0,0);
  p.Controls.Add(new Label{Text="Installed: "+installedVersion+"     Latest: "+update.Version,Dock=DockStyle.Fill},0,1);
  p.Controls.Add(new Label{Text="Download the update now, or choose Later.\r\nClose the app before replacing it with the new version.",Dock=DockStyle.Fill},0,2);
  // The notes box is read-only and scrollable and takes the form's colours, so long notes scroll
  // inside the dialog without resizing it.
  p.Controls.Add(new TextBox{Text=update.Notes,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,BackColor=BackColor,ForeColor=ForeColor,BorderStyle=BorderStyle.None},0,3);
  // With right-to-left flow, the first button added (Later) sits at the right edge and Download
  // update to its left.
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
  var later=new GlassButton{Text="Later",DialogResult=DialogResult.Cancel,AutoSize=true,FlatStyle=FlatStyle.Flat,Padding=new Padding(10,3,10,3),BackColor=Color.FromArgb(31,48,64),ForeColor=Color.White};
  var download=new GlassButton{Text="Download update",DialogResult=DialogResult.OK,AutoSize=true,FlatStyle=FlatStyle.Flat,Padding=new Padding(10,3,10,3),BackColor=Color.FromArgb(57,204,255),ForeColor=Color.FromArgb(7,18,31)};
  // AcceptButton and CancelButton map Enter and Escape to the OK and Cancel results.
  buttons.Controls.AddRange(new Control[]{later,download});p.Controls.Add(buttons,0,4);AcceptButton=download;CancelButton=later;Controls.Add(p);
 }
}
