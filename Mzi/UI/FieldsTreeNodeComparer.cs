/*
 * Compares tree nodes by returning 0, so every pair counts as equal.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
  public class FieldsTreeNodeComparer : IComparer<System.Windows.Forms.TreeNode>
  {
    public int Compare(TreeNode x, TreeNode y)
    {
      return 0;
    }
  }
}
