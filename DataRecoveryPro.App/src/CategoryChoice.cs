using System.Windows.Media;
using DataRecoveryPro.App.Controls;
using DataRecoveryPro.App.Localization;
using DataRecoveryPro.Core.Scanning;

namespace DataRecoveryPro.App;

/// <summary>One box in the "file types to look for" list, with an icon and examples of what it looks for.</summary>
public sealed class CategoryChoice : ObservableObject
{
    private readonly Action _onChanged;
    private bool _isSelected;

    public CategoryChoice(FileCategory category, string label, string glyph, Action onChanged)
    {
        _onChanged = onChanged;
        Category = category;
        Label = label;
        Glyph = glyph;
        // Every category starts ticked. The constructor does not call onChanged, so building the
        // list does not trigger a change notification.
        _isSelected = true;
    }

    public FileCategory Category
    {
        get;
    }

    public string Label
    {
        get;
    }

    public string Glyph
    {
        get;
    }

    public ImageSource? Icon => ShellIcons.ForExtension(Category switch
    {
        FileCategory.Photo => "jpg",
        FileCategory.Video => "mp4",
        FileCategory.Audio => "mp3",
        FileCategory.Document => "docx",
        FileCategory.Email => "eml",
        FileCategory.Archive => "zip",
        _ => "file",
    });

    /// <summary>A couple of concrete file extensions, so it is clear what ticking the box looks for.</summary>
    public string Examples => Category switch
    {
        FileCategory.Photo => "JPG, PNG, HEIC, RAW",
        FileCategory.Video => "MP4, MOV, AVI, MKV",
        FileCategory.Audio => "MP3, WAV, FLAC, M4A",
        FileCategory.Document => "PDF, DOCX, XLSX, PPTX",
        FileCategory.Email => "PST, MSG, EML",
        FileCategory.Archive => "ZIP, RAR, 7Z",
        _ => "Everything Else",
    };

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The change callback runs only on a real change, so setting the same value again does
            // not notify the owner.
            if (Set(ref _isSelected, value))
            {
                _onChanged();
            }
        }
    }
}
