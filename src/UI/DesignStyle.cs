/*
 * Applies the palette and fonts to WinForms controls. Each helper sets the background, the
 * foreground and, where the control supports it, a flat borderless look. The labels, radio buttons
 * and check boxes copy their parent's background, so those helpers must run after the control is
 * added to its container.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PridaRio.UI;

public static class DesignStyle
{
    public static void StyleSectionHeader(Control lbl)
    {
        lbl.BackColor = DesignColors.SurfaceContainerHighest;
        lbl.ForeColor = DesignColors.OnSurface;
        // Every call creates a new Font object, which is not shared between controls.
        lbl.Font = new Font("Inter", 9f, FontStyle.Bold, GraphicsUnit.Point);
    }

    public static void StyleBodyLabel(Control lbl)
    {
        // This copies the parent's background. With no parent yet, it falls back to
        // SurfaceContainer.
        lbl.BackColor = lbl.Parent?.BackColor ?? DesignColors.SurfaceContainer;
        lbl.ForeColor = DesignColors.OnSurfaceVariant;
        lbl.Font = new Font("Inter", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
    }

    public static void StyleEditableField(TextBox tb)
    {
        tb.BackColor = DesignColors.PrimaryFixed;
        tb.ForeColor = DesignColors.OnPrimaryFixed;
        // Text boxes lose their border so that the background color alone marks the field.
        tb.BorderStyle = BorderStyle.None;
        tb.Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point);
    }

    public static void StyleReadOnlyField(TextBox tb)
    {
        tb.BackColor = DesignColors.SurfaceContainerHighest;
        tb.ForeColor = DesignColors.OnSurface;
        tb.BorderStyle = BorderStyle.None;
        // Only the read-only variant locks editing. The editable style leaves ReadOnly as it was.
        tb.ReadOnly = true;
        tb.Font = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point);
    }

    public static void StyleActiveButton(Button btn)
    {
        btn.BackColor = DesignColors.Primary;
        btn.ForeColor = DesignColors.OnPrimary;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        // Without this, visual styles can paint the system background over BackColor.
        btn.UseVisualStyleBackColor = false;
    }

    public static void StyleDarkButton(Button btn)
    {
        btn.BackColor = DesignColors.SurfaceContainerHigh;
        btn.ForeColor = DesignColors.OnSurface;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// These settings are the same as StyleDarkButton, so the two helpers give identical buttons.
    /// </summary>
    public static void StyleStepperButton(Button btn)
    {
        btn.BackColor = DesignColors.SurfaceContainerHigh;
        btn.ForeColor = DesignColors.OnSurface;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Style a tuning-panel toggle button with an explicit accent color.
    /// </summary>
    public static void StyleTuneButton(Button btn, Color accent)
    {
        // The accent color from the caller sets the background, while the text always uses
        // OnPrimary.
        btn.BackColor = accent;
        btn.ForeColor = DesignColors.OnPrimary;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    public static void StyleGroupBox(GroupBox gb)
    {
        gb.BackColor = DesignColors.SurfaceContainerLow;
        gb.ForeColor = DesignColors.OnSurfaceVariant;
        gb.FlatStyle = FlatStyle.Flat;
    }

    public static void StyleRadioButton(Control c)
    {
        // Controls that are not radio buttons are skipped, so this helper can be applied to every
        // child of a container.
        if (c is RadioButton rb)
        {
            // Match the containing control's background.
            rb.BackColor = rb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            rb.ForeColor = DesignColors.OnSurfaceVariant;
            rb.FlatStyle = FlatStyle.Flat;
        }
    }

    public static void StyleCheckBox(Control c)
    {
        if (c is CheckBox cb)
        {
            // The fallback here is SurfaceContainerLow, which differs from the body-label
            // fallback.
            cb.BackColor = cb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            cb.ForeColor = DesignColors.OnSurfaceVariant;
            cb.FlatStyle = FlatStyle.Flat;
        }
    }
}
