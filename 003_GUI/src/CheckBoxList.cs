/*
 * Lays out a grid of auto-sized check boxes in a container, one per label/keyword pair, filling
 * each column top to bottom before the next, with positions scaled by the given factor. Each box
 * keeps its LabelKeyword in Tag, which the checked, disabled and query methods read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GUI
{
/// Pair of label and keyword for label containing text with mnemonic access key.
public class LabelKeyword
{
    public string Label;
    public string Keyword;

    /// Pair of label and keyword for label containing text with mnemonic access key.
public LabelKeyword(string label, string keyword)
{
    Label = label;
    Keyword = keyword;
}

    public override string ToString()
    {
        return Label;
    }
}

/// A list of CheckBoxes.
//  Property ColumnWidth stores width of one column (space between two columns)
//  Property RowHeight stores height of one row (vertical space between two rows) 
public class CheckBoxList
{
    private readonly Control.ControlCollection mContainer;
    private readonly SizeF mScaleFactor;
    private readonly int mRowCount;
    private readonly ICollection<CheckBox> mCheckBoxes = new List<CheckBox>();

    private int mColumnWidth = 135;
    private int mRowHeight = 18;
    private Point mLocation = new Point(14, 22);
        
public int ColumnWidth
{
    get { return mColumnWidth; }
    set { mColumnWidth = value; }
}

public int RowHeight
{
    get { return mRowHeight; }
    set { mRowHeight = value; }
}

public Point Location
{
    get { return mLocation; }
    set { mLocation = value; }
}

    /// A list of CheckBoxes.
public CheckBoxList(Control.ControlCollection container, SizeF scaleFactor, int rowCount)
{
    mContainer = container;
    mScaleFactor = scaleFactor;
    mRowCount = rowCount;
    
}
 
/// Add CheckBox items to the list
public void AddItems(ICollection<LabelKeyword> items)
{
    // Spacing and origin are scaled once per call, so changing ColumnWidth, RowHeight or Location
    // affects only boxes added later. Example: scale 1.5 gives origin (21, 33), column step 202
    // (202.5 truncated) and row step 27.
    int x = (int)(mLocation.X*mScaleFactor.Width);
    int y = (int)(mLocation.Y*mScaleFactor.Height);
    int dx = (int)(mColumnWidth*mScaleFactor.Width);
    int dy = (int)(mRowHeight*mScaleFactor.Height);

    foreach (LabelKeyword item in items)
    {
        // Placement continues after boxes from earlier calls; rowCount must be above zero since it
        // divides here. With rowCount 3 the fourth box (count 3) lands in column 1, row 0.
        int col = mCheckBoxes.Count/mRowCount;
        int row = mCheckBoxes.Count%mRowCount;

        CheckBox checkBox = new CheckBox();
        checkBox.AutoSize = true;
        checkBox.Location = new Point(x + col*dx, y + row*dy);
        checkBox.TabIndex = mCheckBoxes.Count;
        checkBox.Text = item.Label;
        checkBox.UseVisualStyleBackColor = true;
        checkBox.Tag = item;

        mContainer.Add(checkBox);
        mCheckBoxes.Add(checkBox);
    }
}

/// Set checked items.
public void SetCheckedItems(ICollection<LabelKeyword> checkedItems)
{
    // LabelKeyword does not override Equals, so Contains matches only the same instances given to
    // AddItems; new objects with equal text do not match.
    foreach (CheckBox checkBox in mCheckBoxes)
        checkBox.Checked = checkedItems.Contains(checkBox.Tag as LabelKeyword);
}

/// Set disabled items.
public void SetDisabledItems(ICollection<LabelKeyword> disabledItems)
{
    foreach (CheckBox checkBox in mCheckBoxes)
        checkBox.Enabled = !disabledItems.Contains(checkBox.Tag as LabelKeyword);
}

/// Returns a collection of checked items.
public ICollection<LabelKeyword> GetCheckedItems()
{
    ICollection<LabelKeyword> checkedItems = new List<LabelKeyword>();
    
    foreach (CheckBox checkBox in mCheckBoxes)
    {
        if (checkBox.Checked)
            checkedItems.Add(checkBox.Tag as LabelKeyword);
    }
    
    return checkedItems;
}
}

} // namespace GUI
