namespace DataRecoveryPro.Core.Imaging;

// A flat VMware image: the descriptor is the first of the layout's files and the extents follow
// it, each holding up to a 2 GB extent of the drive when split, or the whole drive when not.
internal sealed partial class VmdkWriter
{
	public VmdkWriter(ImageLayout layout, string path, long length, bool resume)
		: base(layout.FilesFor(path, length), length, layout.IsSplit ? ImageLayout.VmdkExtentBytes : length, 0L, resume)
	{
		_layout = layout;
	}
}
