/*
 * Shows a modal dialog that publishes a folder to the Steam Workshop, either creating a new item
 * or updating the one whose ID is stored in a hidden .workshop file inside the folder. The
 * constructor reads that file and builds a different form for each case: name, description,
 * preview and visibility fields for a new item, or a view link and change notes for an update. The
 * fields it does not build stay null, and later code branches on that. OnUploadClicked creates the
 * item if needed, runs the optional onUploading callback, fills a UGC update handle, records the
 * item ID, then submits and polls progress. Temporary JPEG previews are tracked so they are
 * deleted when replaced or when the dialog is popped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Gui.Components.Graphics;
using Halfling.Input;
using Garvetix.Ships;
using Garvetix.Input;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Logging;
using static Halfling.Util;
using SDText = System.Drawing.Text;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Steamworks;
using Garvetix.Ships.Parts;
using Garvetix.Mods;
using System.Drawing.Imaging;

namespace Garvetix.Steamworks;

class WorkshopUploaderDialog : DialogBase
{
    private const int DEFAULT_WIDTH = 600;
    private const int DEFAULT_HEIGHT = 600;

    /// <summary>
    /// Name of the file inside the uploaded folder that records the published item ID as text; its
    /// presence switches the dialog to update mode.
    /// </summary>
    private const string WORKSHOP_FILE = ".workshop";
    private readonly AbsolutePath _folder;
    private readonly AbsolutePath _workshopFilePath;
    /// <summary>
    /// Null for a new item and set only when the .workshop file exists; the constructor and
    /// OnUploadClicked choose between the two modes from this value.
    /// </summary>
    private readonly PublishedFileId_t? _updateFileID;

    private readonly string _tag;
    private readonly string _stringsRoot;
    private readonly Action<AbsolutePath> _onUploading;

    private AbsolutePath _previewPath;
    /// <summary>
    /// Temporary file created by SetPreviewFile, which ReplaceDeletePreviewPath deletes once
    /// another path replaces it or the dialog is popped.
    /// </summary>
    private string _deletePathOnChanged;

    private readonly WindowBox _window;
    private readonly TextEditField _name;
    private readonly TextEditField _description;
    private readonly ImageButton _preview;
    private readonly DropList _visibility;
    private readonly TextEditField _changes;
    private readonly Button _uploadBtn;

    /// <summary>
    /// folder, tag and stringsRoot are required; stringsRoot prefixes every localized key, e.g.
    /// "ModsWorkshop" gives "ModsWorkshop/DialogName" for the title.
    /// </summary>
    public WorkshopUploaderDialog(AbsolutePath folder, string tag, string stringsRoot, string defaultName = null, string defaultDescription = null, AbsolutePath defaultPreview = null, Action<AbsolutePath> onUploading = null)
    {
        if (folder == null)
            throw new ArgumentNullException(nameof(folder));
        if (tag == null)
            throw new ArgumentNullException(nameof(tag));
        if (stringsRoot == null)
            throw new ArgumentNullException(nameof(stringsRoot));

        _folder = folder;
        _tag = tag;
        _stringsRoot = stringsRoot;
        _onUploading = onUploading;

        _workshopFilePath = folder / WORKSHOP_FILE;
        if (File.Exists(_workshopFilePath))
        {
            // The text is parsed as an unsigned 64-bit number, the same value OnUploadClicked
            // writes after creating the item.
            _updateFileID = new PublishedFileId_t(ulong.Parse(File.ReadAllText(_workshopFilePath)));
        }

        var toolTipLabel = new ToolTipLabel();
        AddDropTarget(toolTipLabel);
        ToolTipDisplay = toolTipLabel;

        _window = new WindowBox
        {
            Size = (DEFAULT_WIDTH, DEFAULT_HEIGHT),
        };
        // The minimum size is the starting 600 by 600, so the window can grow but not shrink below
        // it.
        _window.ResizeController.MinSize = _window.Size;
        _window.BoundsProvider = RootWidget;
        _window.TitleTextProvider = Strings.KeyString(stringsRoot + "/DialogName");
        _window.AutoClose = false;
        _window.CloseButton.Clicked += OnCanceled;
        _window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        _window.Children.BorderPadding = new Borders(10);
        _window.Children.WidgetPadding = new Vector2(10);
        AddChild(_window);

        var warning = new Label
        {
            TextProvider = Strings.KeyString(stringsRoot + "/Warning"),
        };
        warning.AutoSize.AutoHeightMode = AutoSizeMode.Dynamic;
        warning.TextRenderer.XmlFormatting = true;
        _window.AddChild(warning);

        var folderBtn = new Button
        {
            Text = folder,
            ToolTips = {Text = folder}, //Widgets will automatically cause ellipsis, but with the tooltip the user can still view the whole string.
        };
        // Cropping and padding are set on all four state renderers so the path displays the same
        // way whichever state the button is in.
        folderBtn.StateNormalTextRenderer.OversizeMode = OversizeMode.CropShortFormat;
        folderBtn.StateNormalTextRenderer.Padding = new Borders(5);
        folderBtn.StateHighlightedTextRenderer.OversizeMode = OversizeMode.CropShortFormat;
        folderBtn.StateHighlightedTextRenderer.Padding = new Borders(5);
        folderBtn.StatePressedTextRenderer.OversizeMode = OversizeMode.CropShortFormat;
        folderBtn.StatePressedTextRenderer.Padding = new Borders(5);
        folderBtn.StateDisabledTextRenderer.OversizeMode = OversizeMode.CropShortFormat;
        folderBtn.StateDisabledTextRenderer.Padding = new Borders(5);

        folderBtn.Clicked += OnBrowseFolderClicked;
        _window.AddChild(UITools.WrapInLabeledBox(folderBtn, Strings.KeyString(stringsRoot + "/Folder"), 40));

        // New-item mode: only here are _name, _description, _preview and _visibility created; in
        // update mode they stay null and only _changes exists.
        if (_updateFileID == null)
        {
            _name = new TextEditField(TextEditField.Style.Standard)
            {
                Text = defaultName ?? "",
            };
            // Upload is allowed only while the name is non-empty, so each edit rechecks it.
            _name.TextChanged += (sender, args) => RefreshUploadButton();
            _window.AddChild(UITools.WrapInLabeledBox(_name, Strings.KeyString(stringsRoot + "/Name"), 40, 28));

            _description = new TextEditField(TextEditField.Style.Multiline)
            {
                Text = defaultDescription ?? "",
            };
            _window.AddChild(UITools.WrapInLabeledBox(_description, Strings.KeyString(stringsRoot + "/Description"), 40, 4.0f * 32));


            _preview = new ImageButton();
            _preview.CopySettingsFrom(WidgetRules.Instance.FlatButton);
            _preview.TextProvider = Strings.KeyString(stringsRoot + "/SelectPreviewFile");
            _preview.ImageSprite.ScaleMode = SpriteScaleMode.ScaleDown;
            _preview.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.Aspect;
            // Runs after ImageSprite is configured because it loads the default preview into that
            // sprite; a PNG default is converted to a temporary JPEG at this point.
            SetPreviewFile(defaultPreview);
            _preview.Clicked += OnSelectPreviewFileClicked;
            _preview.RenderingDeactivated += Preview_RenderingDeactivated;
            _window.AddChild(UITools.WrapInLabeledBox(_preview, Strings.KeyString(stringsRoot + "/Preview"), 40, 4.0f * 32));

            _visibility = new DropList();
            // One entry per Steam visibility value, labelled by the key stringsRoot/<enum name>,
            // with the enum kept in UserData so OnUploadClicked can cast it back; Public starts
            // selected.
            foreach (var visibility in Enum.GetValues<ERemoteStoragePublishedFileVisibility>())
            {
                var item = new ListItem
                {
                    TextProvider = Strings.KeyString($"{stringsRoot}/{visibility}"),
                    UserData = visibility,
                };
                _visibility.AddChild(item);

                if (visibility == ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic)
                    item.IsSelected = true;
            }
            _window.AddChild(UITools.WrapInLabeledBox(_visibility, Strings.KeyString(stringsRoot + "/Visibility"), 40));
        }
        else
        {
            var viewInWorkshop = new Button
            {
                TextProvider = Strings.KeyString(stringsRoot + "/ViewInWorkshop"),
            };
            viewInWorkshop.Clicked += (sender, args) => ViewItemInOverlay(_updateFileID.Value);
            _window.AddChild(UITools.WrapInLabeledBox(viewInWorkshop, Strings.KeyString(stringsRoot + "/UpdatingExisting"), 40, 32));

            _changes = new TextEditField(TextEditField.Style.Multiline);
            _window.AddChild(UITools.WrapInLabeledBox(_changes, Strings.KeyString(stringsRoot + "/Changes"), 40, 4.0f * 32));
        }

        var bottomBar = new SimpleBox();
        bottomBar.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
        bottomBar.DockMode = DockMode.Bottom;
        bottomBar.Height = 70;
        bottomBar.NineSlice.Flags = (NineSliceFlags)18;
        bottomBar.Children.BorderPadding = new Borders(10);
        _window.DockedChildren.Add(bottomBar);

        // Upload fills the left 40 percent and Cancel the right 40 percent of the bottom bar, each
        // pulled 5 units in from the 20 percent gap between them.
        _uploadBtn = new Button(WidgetRules.Instance.GoodButton);
        _uploadBtn.PercentileRect = new Rect(0, 0, 40, 100);
        _uploadBtn.Right -= 5;
        _uploadBtn.TextProvider = Strings.KeyString(stringsRoot + "/Upload");
        _uploadBtn.Clicked += OnUploadClicked;
        bottomBar.AddChild(_uploadBtn);

        var cancelBtn = new Button
        {
            PercentileRect = new Rect(60, 0, 40, 100),
            Left = 5,
            TextProvider = Strings.KeyString("Misc/Cancel"),
            Hotkey = Inputs.General.Cancel,
        };
        cancelBtn.Clicked += OnCanceled;
        bottomBar.AddChild(cancelBtn);

        WidgetRules.AddDialogTweens(this, _window);
        WidgetRules.AddBlur(_window);

        // Sets the starting enabled state, e.g. disabled when a new item opens with an empty
        // default name.
        RefreshUploadButton();
    }

    /// <summary>
    /// Mods are tagged "Mods" and prefill the name, description and preview from the mod's info.
    /// </summary>
    public WorkshopUploaderDialog(ModInfo mod)
        : this(mod.Folder, "Mods", "ModsWorkshop", mod.Name, mod.Description, mod.Logo)
    {}

    /// <summary>
    /// Fleets are tagged "Ships", take their preview from the strongest ship in the folder, and
    /// write an empty fleet.rules file before each upload.
    /// </summary>
    public WorkshopUploaderDialog(ShipLibrary.Params shipsFolder)
        : this(shipsFolder.Folder, "Ships", "FleetsWorkshop", shipsFolder.Name.Text, null, GetShipsFolderPreviewPath(shipsFolder), OnUploadingShipsFolder)
    {
    }

    private void RefreshUploadButton()
    {
        // In update mode _name is null, so upload stays enabled.
        _uploadBtn.SelfInputActive = _name == null || _name.Text.Length > 0;
    }

    private void SetPreviewFile(AbsolutePath path)
    {
        _previewPath = path;
        // Disposes the previous preview's texture before replacing it; a null path leaves no image
        // and restores the normal label color.
        _preview.ImageSprite.Texture?.Dispose();
        _preview.ImageSprite.Texture = null;

        if (_previewPath != null)
        {
            if (_previewPath.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                //Steam doesn't accept PNG as a preview format, but we'll accept them
                //and convert them to JPEG. It'll be a bit blurry but it is the best we can do.

                var img = System.Drawing.Image.FromFile(_previewPath);

                // The JPEG goes into the temp folder under the source's base name, e.g. ship.png
                // becomes ship.jpg there, and _previewPath then points at that copy.
                var tempJpegPath = Path.GetTempPath() + _previewPath.FilenameWithoutExtension + ".jpg";
                img.Save(tempJpegPath, ImageFormat.Jpeg);
                img.Dispose();
                _previewPath = (AbsolutePath)tempJpegPath;
                // Registers the copy for deletion and deletes any earlier temporary copy that was
                // a different file.
                ReplaceDeletePreviewPath(tempJpegPath);
            }

            _preview.ImageSprite.CopySpriteFrom(App.Graphics.Textures.Load(_previewPath, mipLevels: 1));

            // With an image shown, the normal-state label is made transparent so the text does not
            // draw over the picture.
            _preview.StateNormalTextRenderer.Color = Halfling.Graphics.Color.TransparentWhite;
        }
        else
        {
            _preview.StateNormalTextRenderer.Color = Button.Default.StateNormalTextRenderer.Color;
        }
    }

    private void OnBrowseFolderClicked(object sender, System.EventArgs e)
    {
        try
        {
            // Opens the folder through the shell; any failure is shown in a dialog instead of
            // propagating out of the click handler.
            ShellExecute(_folder);
        }
        catch (Exception ex)
        {
            OneButtonDialog.Show(ex.Message);
        }
    }

    private void OnSelectPreviewFileClicked(object sender, System.EventArgs e)
    {
        var dialog = new System.Windows.Forms.OpenFileDialog();
        dialog.InitialDirectory = _folder;
        // Only PNG and JPEG files can be picked, matching what SetPreviewFile handles; a cancelled
        // dialog leaves the current preview unchanged.
        dialog.Filter = "PNG Files (*.png)|*.png|JPEG Files (*.jpeg;*.jpg)|*.jpeg;*.jpg";
        dialog.RestoreDirectory = true;

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        SetPreviewFile(new AbsolutePath(dialog.FileName));
    }

    /// <summary>
    /// Every failure path closes the progress dialog through OnUploadingError and returns, leaving
    /// this dialog open so the user can try again.
    /// </summary>
    private async void OnUploadClicked(object sender, System.EventArgs e)
    {
        // The progress dialog is pushed first, so every later step, including item creation,
        // happens behind a message.
        var sendingDialog = new ZeroButtonDialog(GetUploadingMessage(0));
        App.Director.PushState(sendingDialog);

        PublishedFileId_t fileID;
        if (_updateFileID != null)
        {
            fileID = _updateFileID.Value;
        }
        else
        {
            // For a new item, Steam is asked to create a community item and the callback is
            // awaited; a null result or a non-OK code stops before anything is written.
            var createItemResult = await Steam.GetAsyncResult<CreateItemResult_t>(SteamUGC.CreateItem(Steam.AppID, EWorkshopFileType.k_EWorkshopFileTypeCommunity));
            if (createItemResult == null)
            {
                OnUploadingError("CreateItem failed with no result.", sendingDialog);
                return;
            }

            if (createItemResult.Value.m_eResult != EResult.k_EResultOK)
            {
                OnUploadingError("CreateItem failed with result: " + createItemResult.Value.m_eResult, sendingDialog);
                return;
            }

            fileID = createItemResult.Value.m_nPublishedFileId;
        }

        try
        {
            // Runs before the update handle is filled, so files the callback writes, such as
            // fleet.rules, are already in the folder when the content is submitted.
            _onUploading?.Invoke(_folder);
        }
        catch (Exception ex)
        {
            Logger.Log(ex.ToString());
            OnUploadingError(ex.Message, sendingDialog);
            return;
        }

        var updateHandle = SteamUGC.StartItemUpdate(Steam.AppID, fileID);
        if (_name != null)
            SteamUGC.SetItemTitle(updateHandle, _name.Text);
        // An empty description is not sent at all.
        if (_description != null && _description.Text.Length > 0)
            SteamUGC.SetItemDescription(updateHandle, _description.Text);
        // Exactly one tag is set: the kind given to the constructor.
        SteamUGC.SetItemTags(updateHandle, new List<string> { _tag });
        if (_visibility != null)
            SteamUGC.SetItemVisibility(updateHandle, (ERemoteStoragePublishedFileVisibility)_visibility.SelectedWidget.UserData);
        SteamUGC.SetItemContent(updateHandle, _folder);
        if (_previewPath != null)
            SteamUGC.SetItemPreview(updateHandle, _previewPath);

        // The ID file is written only for a newly created item, and before submission, so later
        // dialogs on this folder open in update mode; it is marked hidden.
        if (_updateFileID == null)
        {
            try
            {
                File.WriteAllText(_workshopFilePath, fileID.ToString());
                File.SetAttributes(_workshopFilePath, FileAttributes.Hidden);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                OnUploadingError("Unable to create .workshop file.", sendingDialog);
                return;
            }
        }

        // Update mode sends the typed change notes, which may be empty, while a new item sends the
        // localized FirstVersion text.
        var changeNote = _changes?.Text ?? Strings.GetText(_stringsRoot + "/FirstVersion");
        var submitItemTask = Steam.GetAsyncResult<SubmitItemUpdateResult_t>(SteamUGC.SubmitItemUpdate(updateHandle, changeNote));
        // Each pass refreshes the percentage when Steam reports a total and then waits for the
        // next input before checking whether the submit has finished.
        while (!submitItemTask.IsCompleted)
        {
            SteamUGC.GetItemUpdateProgress(updateHandle, out var bytesProcessed, out var bytesTotal);
            if (bytesTotal > 0)
            {
                // The ratio is computed in double and truncated, e.g. 2,500 of 10,000 bytes shows
                // 25.
                var percent = (int)((double)bytesProcessed / bytesTotal * 100);
                sendingDialog.MessageLabel.Text = GetUploadingMessage(percent);
            }

            await sendingDialog.UntilInput();
        }

        sendingDialog.MessageLabel.Text = GetUploadingMessage(100); //Steam API doesn't say 100% even when SubmitItemUpdate is done.

        var submitItemResult = submitItemTask.Result;
        if (submitItemResult == null)
        {
            OnUploadingError("SubmitItem failed with no result.", sendingDialog);
            return;
        }

        if (submitItemResult.Value.m_eResult != EResult.k_EResultOK)
        {
            OnUploadingError("SubmitItem failed with result: " + submitItemResult.Value.m_eResult, sendingDialog);
            return;
        }

        // On success the progress dialog closes and the success message is awaited until
        // dismissed; then this dialog closes and the item's page opens.
        App.Director.PopState(sendingDialog);

        await OneButtonDialog.Show(Strings.GetText(_stringsRoot + "/UploadSuccessful"));

        App.Director.PopState(this);

        ViewItemInOverlay(fileID);
    }

    private static void ViewItemInOverlay(PublishedFileId_t fileID)
    {
        Steam.OpenURL($"steam://url/CommunityFilePage/{fileID}", out _);
    }

    private void OnCanceled(object sender, System.EventArgs e)
    {
        App.Director.PopState(this);
    }

    /// <summary>
    /// Scans only the top-level *.ship.png files and keeps the one with the highest power rating;
    /// the cache is disposed when the method returns.
    /// </summary>
    private static AbsolutePath GetShipsFolderPreviewPath(ShipLibrary.Params p)
    {
        using var cache = new ShipMetricsCache(p.Folder);

        string highestPowerPath = null;
        int highestPower = int.MinValue;

        foreach (var filePath in Directory.GetFiles(p.Folder, "*.ship.png"))
        {
            // A ship's cost stands for its power rating.
            cache.GetShipInfo(filePath, out var powerRating, out _, out _, out _);

            // The strict comparison means that, among equal ratings, the first file found is kept.
            if (powerRating <= highestPower)
                continue;

            highestPowerPath = filePath;
            highestPower = powerRating;
        }

        return (AbsolutePath)highestPowerPath;
    }

    private static void OnUploadingShipsFolder(AbsolutePath path)
    {
        // Creates fleet.rules in the uploaded folder, or empties it if it exists.
        File.WriteAllText(path / @"fleet.rules", "");
    }

    protected override void Popped()
    {
        // Deletes any temporary JPEG preview when the dialog leaves the stack.
        ReplaceDeletePreviewPath(null);
        base.Popped();
    }

    private void ReplaceDeletePreviewPath(string newPath)
    {
        // Passing the path already registered keeps that file, while null deletes the registered
        // file and clears the field.
        if (_deletePathOnChanged != null && _deletePathOnChanged != newPath)
            File.Delete(_deletePathOnChanged);

        _deletePathOnChanged = newPath;
    }

    private void Preview_RenderingDeactivated(object sender, EventArgs e)
    {
        if (_preview.ImageSprite.Texture != null)
            _preview.ImageSprite.Texture.Dispose();
    }

    private string GetUploadingMessage(int percent)
    {
        return Strings.FormatText(_stringsRoot + "/UploadingFmt", percent);
    }

    /// <summary>
    /// Closes the progress dialog and shows the message without waiting for it to be dismissed.
    /// </summary>
    private void OnUploadingError(string message, ZeroButtonDialog sendingDialog)
    {
        App.Director.PopState(sendingDialog);
        OneButtonDialog.Show(message);
    }
}
