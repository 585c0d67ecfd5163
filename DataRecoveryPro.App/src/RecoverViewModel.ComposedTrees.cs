using System.Collections.Generic;
using DataRecoveryPro.Core.Organizing.Cctv;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

public sealed partial class RecoverViewModel : ObservableObject
{
    /// <summary>
    /// What one pass produced: the roots of the folder and type groupings, and the leaf each
    /// found file is filed under in the tree, the types and the CCTV grouping.
    /// </summary>
    private sealed class ComposedTrees(int files)
    {
        /// <summary>
        /// Roots start empty; a pass with no files leaves both lists empty.
        /// </summary>
        public List<FolderNode> FolderRoots { get; } = [];
        public List<FolderNode> TypeRoots { get; } = [];
        /// <summary>
        /// Each leaf array has one slot per found file and starts all null; a slot stays null until
        /// a pass files that file under a leaf, so readers must expect null for files left out of a
        /// grouping.
        /// </summary>
        public FolderNode?[] TreeLeaves { get; } = new FolderNode?[files];
        public FolderNode?[] TypeLeaves { get; } = new FolderNode?[files];
        public FolderNode?[] CctvLeaves { get; } = new FolderNode?[files];
    }
}
