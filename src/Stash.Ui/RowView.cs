using System.Windows;
using System.Windows.Controls;
using Stash.Core;

namespace Stash.Ui;

public sealed class RowModel
{
    public Item? Item;
    public int Number;
    public string? Label;             // set for a transform row
}
