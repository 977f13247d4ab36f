using System.Diagnostics;

namespace ExtendedSnippingTool;

/// <summary>„Über …"-Dialog – zeigt Produktname, Urheber-/Kontaktdaten.</summary>
public sealed class AboutForm : Form
{
    const string ProductName = "Extended Snipping Tool";
    const string Website = "https://www.vendor.example";
    const string Email = "contact@vendor.example";
    const string Phone = "+00 0 000 00 00";

    public AboutForm()
    {
        // The localized text has any trailing ellipsis, periods and spaces stripped, so the
        // menu-style "About…" label becomes a plain window title.
        Text = Loc.T("About…").TrimEnd('…', '.', ' ');
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(380, 250);
        Font = new System.Drawing.Font("Segoe UI", 9F);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            Padding = new Padding(18, 16, 18, 8),
        };

        var title = new Label { Text = ProductName, AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) };
        var copyright = new Label { Text = "© Example Vendor", AutoSize = true, Margin = new Padding(0, 0, 0, 16) };
        var contactHeader = new Label { Text = Loc.T("Contact") + ":", AutoSize = true, Margin = new Padding(0, 0, 0, 6), Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold) };

        var site = new LinkLabel { Text = Website, AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        site.LinkClicked += (_, _) => Open(Website);
        var mail = new LinkLabel { Text = Email, AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        // The mail link prefixes the address with the mailto scheme, so the shell opens the
        // default mail handler instead of treating it as a path.
        mail.LinkClicked += (_, _) => Open("mailto:" + Email);
        var phone = new Label { Text = Phone, AutoSize = true, Margin = new Padding(0, 0, 0, 0) };

        panel.Controls.Add(title);
        panel.Controls.Add(copyright);
        panel.Controls.Add(contactHeader);
        panel.Controls.Add(site);
        panel.Controls.Add(mail);
        panel.Controls.Add(phone);

        var close = new Button { Text = Loc.T("Close"), DialogResult = DialogResult.OK, AutoSize = true, Margin = new Padding(0) };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(12, 8, 12, 12) };
        bottom.Controls.Add(close);

        Controls.Add(bottom);
        Controls.Add(panel);
        // The same button serves as Accept and Cancel, so Enter and Escape both close the dialog
        // with DialogResult.OK.
        AcceptButton = close; CancelButton = close;
    }

    static void Open(string target)
    {
        // Shell execution lets the OS pick the registered browser or mail program for the target.
        // Any launch failure is swallowed, so a click then does nothing instead of throwing.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }
}
