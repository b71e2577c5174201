/*
 * Adds toolbar buttons and a grid status column that send entities of a type through a poster
 * engine ("processing") and pull them back ("import"). CreateToolbarButtons reads the stored
 * settings for the type and, if a poster type is set, adds a process button, plus import and
 * clear-posted-flag buttons when the settings and engine allow them; it adds a setup action
 * whenever a configure callback is given. The process and import buttons call PostEntities and
 * PullEntities. These run PosterUtils, tally each entity's PostedStatus into one summary message,
 * and turn known exceptions into messages. A loop reruns the whole operation after a missing
 * setting is configured and the user asks to retry. AddPostColumn shows each row's PostedStatus as
 * an icon with a tooltip, using the static icons shared by the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Media;
using Inflector;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Postable = ObmeLor.Core.Postable;

namespace PrivaTor;

public static class PostUtils
{
    /// <summary>
    /// Uses English culture, so type names in captions and messages are pluralised in English
    /// (Invoice gives "Invoices").
    /// </summary>
    private static readonly Inflector.Inflector inflector = new (new System.Globalization.CultureInfo("en"));

    /// <summary>
    /// Icons for AddPostColumn: the header icon, then the icons for PostedOK, Error and Repost
    /// rows. Inside methods that take an Action parameter named refresh, that parameter hides the
    /// refresh icon field; only AddPostColumn reads the field.
    /// </summary>
    private static readonly ImageSource post = PRS.Shared.Lucide.circle_dollar_sign;
    private static readonly ImageSource tick = PRS.Shared.Lucide.check_circle;
    private static readonly ImageSource warning = PRS.Shared.Lucide.circle_alert;
    private static readonly ImageSource refresh = PRS.Shared.Lucide.refresh_cw;
    
    /// <summary>
    /// Posts the entities chosen through the model and reports the outcome. Each loop pass makes
    /// one Process call. Only the MissingSettingException branch can set retry, so every other
    /// outcome ends after one pass. The refresh callback runs after a completed pass, a null result
    /// or an unexpected exception, but not after the known post exceptions.
    /// </summary>
    public static void PostEntities<T>(IDataModel<T> model, Action refresh, Action? configurePost = null) where T : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    {
        IPostResult<T>? result = null;
        bool retry;
        do
        {
            // Reset at the start of each pass, so a retried pass that then fails in any other way
            // does not loop again.
            retry = false;
            try
            {
                result = PosterUtils.Process<T>(model);
                // A null result ends the method at once, without the summary and without any
                // retry.
                if (result is null)
                {
                    MessageWindow.ShowMessage("Processing failed", "Processing failed");
                    refresh();
                    return;
                }
                
                List<string> fails = [];
                int success = 0;
                // Every status other than Error counts as a success, so NotPosted or Repost
                // entities in the result are counted as processed; each Error entity adds its
                // PostedNote to the failure list.
                foreach (T entity in result.PostedEntities)
                {
                    switch(entity.PostedStatus)
                    {
                        default:
                            success++;
                            break;
                        case PostedStatus.Error:
                            fails.Add(entity.PostedNote);
                            break;
                    }
                }

                // When there are no successes this failure message is shown, which is also the
                // branch taken when PostedEntities is empty. Example: 5 entities, 2 with Error,
                // gives "3 items succeeded, but 2 failed" followed by the two notes.
                if (success == 0)
                {
                    MessageWindow.ShowMessage($"Processing failed:\n - {string.Join("\n - ", fails)}", "Processing failed.");
                }
                else if (fails.Count == 0)
                {
                    MessageWindow.ShowMessage($"Processing successful; {success} items processed", "Processing successful.");
                }
                else
                {
                    MessageWindow.ShowMessage($"{success} items succeeded, but {fails.Count} failed:\n - {string.Join("\n - ", fails)}", "Partial success");
                }
                refresh();
            }
            catch(Postable.EmptyPostException)
            {
                MessageWindow.ShowMessage($"Please select at least one {typeof(T).Name}.", "Select items");
                // retry is already false from the top of the pass; this keeps the empty-selection
                // case from looping.
                retry = false;
            }
            catch(Postable.PostFailedMessageException e)
            {
                MessageWindow.ShowMessage(e.Message, "Post failed");
            }
            catch(Postable.RepostedException)
            {
                MessageWindow.ShowMessage($"At least one of the items you selected has already been processed. Processing cancelled.", "Already processed");
            }
            catch(Postable.PostCancelledException)
            {
                MessageWindow.ShowMessage("Processing cancelled.", "Cancelled");
            }
            catch(Postable.MissingSettingException e)
            {
                // The configure prompt is offered only when a callback was passed and the user may
                // configure posting. The callback itself is not used here: instead the grid for
                // the exception's settings type is opened.
                if (configurePost != null && Security.CanConfigurePost<T>())
                {
                    if (MessageWindow.ShowYesNo($"'{e.Setting}' has not been set-up for {inflector.Pluralize(typeof(T).Name)}. Would you like to configure this now?","Configure Processing?"))
                    {
                        bool configured = false;
                        // Settings types that implement IGlobalPosterSettings are edited through
                        // the global grid; all others are edited as settings specific to T.
                        if (e.SettingsType.IsAssignableTo(typeof(IGlobalPosterSettings)))
                        {
                            configured = PostableSettingsGrid.ConfigureGlobalPosterSettings(e.SettingsType);
                        }
                        else
                        {
                            configured = PostableSettingsGrid.ConfigurePosterSettings<T>(e.SettingsType);
                        }
                        // Retry needs both a saved configuration and the user's agreement. The
                        // next pass calls Process again on the same model.
                        if (configured && MessageWindow.ShowYesNo("Settings updated; Would you like to retry the post?", "Retry?"))
                        {
                            retry = true;
                        }
                        else
                        {
                            MessageWindow.ShowMessage("Processing cancelled.", "Cancelled");
                        }
                    }
                    else
                    {
                        MessageWindow.ShowMessage("Processing cancelled.", "Cancelled");
                    }
                }
                else
                {
                    MessageWindow.ShowMessage($"'{e.Setting}' has not been set-up for {inflector.Pluralize(typeof(T).Name)}", "Unconfigured");
                }
            }
            catch(Postable.MissingSettingsException)
            {
                if (configurePost != null && Security.CanConfigurePost<T>())
                {
                    if (MessageWindow.ShowYesNo($"Processing has not been configured for {inflector.Pluralize(typeof(T).Name)}. Would you like to configure this now?","Configure Processing?"))
                    {
                        // After the callback runs there is no retry, so the user has to start
                        // processing again.
                        configurePost();
                    }
                    else
                    {
                        MessageWindow.ShowMessage("Processing cancelled.", "Cancelled");
                    }
                }
                else
                {
                    MessageWindow.ShowMessage($"Processing has not been configured for {inflector.Pluralize(typeof(T).Name)}!","Unconfigured");
                }
            }
            catch(Exception e)
            {
                MessageWindow.ShowError("Processing failed.", e, "Error");
                refresh();
            }
        } while (retry);
    }
    
    /// <summary>
    /// Shows pulled items in a dialog for the user to pick from. If the user saves, the chosen
    /// items' entities are saved, items is filled and true is returned. If the dialog is closed any
    /// other way, items is null and false is returned, as NotNullWhen(true) declares.
    /// </summary>
    public static bool ShowPullResultGrid<T>(IPullResult<T> result, [NotNullWhen(true)] out List<PullResultItem<T>>? items) where T : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    {
        PullResultGrid<T> resultGrid = new PullResultGrid<T>(result);
        DynamicContentDialog window = new DynamicContentDialog(resultGrid)
        {
            Title = "Select items to import:",
            CanSave = false, 
        };
        // Save stays disabled until the grid raises OnChanged and reports that it can save.
        resultGrid.OnChanged += (o, e) =>
        {
            window.CanSave = resultGrid.CanSave;
        };

        // Fills the grid before the dialog opens, so the first OnChanged can enable Save.
        resultGrid.Refresh();
        if (window.ShowDialog() == true)
        {
            items = resultGrid.Selected.ToList();
            // The entities are saved here, before the caller tallies the results, with the note
            // "Posted by user."
            Client.Save(items.Select(x => x.Item), "Posted by user.");
            return true;
        }
        items = null;
        return false;
    }

    /// <summary>
    /// Import counterpart of PostEntities, with the same retry loop and exception handling.
    /// PullCancelledException and PullFailedMessageException take the place of the post cases, and
    /// there is no empty-selection case.
    /// </summary>
    public static void PullEntities<T>(Action refresh, Action? configurePost = null) where T : Entity, IPostable,
        ObmeLor.Core.IRemotable, IPersistent, new()
    {
        List<PullResultItem<T>>? items = null;
        IPullResult<T>? result = null;
        bool retry;
        do
        {
            retry = false;
            try
            {
                result = PosterUtils.Pull<T>();
                if (result is null)
                {
                    MessageWindow.ShowMessage("Import failed", "Import failed");
                    refresh();
                    return;
                }

                // The selection dialog is shown only when at least one pulled entity is not in
                // Error. When every entity is in Error, or there are none, all of them go straight
                // to the summary.
                if (result.PulledEntities.Any(x => x.Item.PostedStatus != PostedStatus.Error))
                {
                    // The return value is not needed: a null items list means the dialog was
                    // cancelled.
                    ShowPullResultGrid(result, out items);
                    if (items == null)
                    {
                        MessageWindow.ShowMessage("Import cancelled.", "Cancelled");
                        // Returns without refreshing, because nothing was saved.
                        return;
                    }
                }
                else
                {
                    items = result.PulledEntities.ToList();
                }

                List<string> fails = [];
                int success = 0;
                int imported = 0;
                int failed = 0;
                int linked = 0;
                // Non-error items are counted as imported or linked by their PullResultType. Any
                // other type still counts as a success but goes into the separate failed counter.
                foreach (PullResultItem<T> pulled in items)
                {
                    if (pulled.Item.PostedStatus == PostedStatus.Error)
                    {
                        fails.Add(pulled.Item.PostedNote);
                    }
                    else
                    {
                        success++;
                        switch (pulled.Type)
                        {
                            case PullResultType.Import:
                                imported++;
                                break;
                            case PullResultType.Link:
                                linked++;
                                break;
                            default:
                                failed++;
                                break;
                        }
                    }
                }

                // Example: 2 imported, 1 linked and no errors gives "Import successful; 2 items
                // imported, 1 items linked." An empty list gives "Nothing imported." 3 successes
                // and 1 error give the partial-success message with that error's note.
                if (fails.Count > 0 && success == 0)
                {
                    MessageWindow.ShowMessage($"Import failed:\n - {string.Join("\n - ", fails)}", "Import failed.");
                }
                else if (fails.Count == 0)
                {
                    if (success == 0)
                    {
                        MessageWindow.ShowMessage($"Nothing imported.", "Import successful.");
                    }
                    else
                    {
                        MessageWindow.ShowMessage($"Import successful; {imported} items imported, {linked} items linked.", "Import successful.");
                    }
                }
                else
                {
                    MessageWindow.ShowMessage($"{success} items succeeded, but {fails.Count} failed:\n - {string.Join("\n - ", fails)}", "Partial success");
                }
                refresh();
            }
            catch (Postable.PullFailedMessageException e)
            {
                MessageWindow.ShowMessage(e.Message, "Import failed");
            }
            catch (Postable.PullCancelledException)
            {
                MessageWindow.ShowMessage("Import cancelled.", "Cancelled");
            }
            catch (Postable.MissingSettingException e)
            {
                // Same configure-and-retry flow as PostEntities. Import buttons created by
                // CreateToolbarButtons pass no callback, so from that button this path shows only
                // the "Unconfigured" message.
                if (configurePost != null && Security.CanConfigurePost<T>())
                {
                    if (MessageWindow.ShowYesNo($"'{e.Setting}' has not been set-up for {inflector.Pluralize(typeof(T).Name)}. Would you like to configure this now?","Configure Import?"))
                    {
                        bool configured = false;
                        if (e.SettingsType.IsAssignableTo(typeof(IGlobalPosterSettings)))
                        {
                            configured = PostableSettingsGrid.ConfigureGlobalPosterSettings(e.SettingsType);
                        }
                        else
                        {
                            configured = PostableSettingsGrid.ConfigurePosterSettings<T>(e.SettingsType);
                        }
                    
                        if (configured && MessageWindow.ShowYesNo("Settings updated; Would you like to retry the import?", "Retry?"))
                        {
                            retry = true;
                        }
                        else
                        {
                            MessageWindow.ShowMessage("Import cancelled.", "Cancelled");
                        }
                    }
                    else
                    {
                        MessageWindow.ShowMessage("Import cancelled.", "Cancelled");
                    }
                }
                else
                {
                    MessageWindow.ShowMessage($"'{e.Setting}' has not been set-up for {inflector.Pluralize(typeof(T).Name)}", "Unconfigured");
                }
            }
            catch(Postable.MissingSettingsException)
            {
                if (configurePost != null && Security.CanConfigurePost<T>())
                {
                    if (MessageWindow.ShowYesNo($"Importing has not been configured for {inflector.Pluralize(typeof(T).Name)}. Would you like to configure this now?","Configure Import?"))
                    {
                        // As in PostEntities, configuring here does not retry the import.
                        configurePost();
                    }
                    else
                    {
                        MessageWindow.ShowMessage("Import cancelled.", "Cancelled");
                    }
                }
                else
                {
                    MessageWindow.ShowMessage($"Importing has not been configured for {inflector.Pluralize(typeof(T).Name)}!","Unconfigured");
                }
            }
            catch (Exception e)
            {
                MessageWindow.ShowError("Import failed.", e, "Error");
                refresh();
            }
        } while (retry);
    }


    /// <summary>
    /// Adds nothing at all, not even the setup action, when the user may not post T. When no
    /// PosterType is configured, only the setup action (if a callback is given) is added.
    /// </summary>
    public static void CreateToolbarButtons<T>(IPanelHost host, Func<IDataModel<T>> model, Action refresh,
        Action? configurePost = null)
        where T : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    {
        if (Security.CanPost<T>() == false)
        {
            return;
        }

        var settings = PosterUtils.LoadPostableSettings<T>();
        if (!settings.PosterType.IsNullOrWhiteSpace())
        {
            // The engine is resolved here only to decide whether an import button is added.
            var engine = PosterUtils.GetEngine(typeof(T));
            ImageSource?image = null;
            // A thumbnail is used only when its ID is set and the loaded document has data. Data
            // that does not convert to an ImageSource leaves image null, so the default icons are
            // used.
            if (settings.Thumbnail.ID != Guid.Empty)
            {
                Document? doc = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).IsEqualTo(settings.Thumbnail.ID)).FirstOrDefault();
                if (doc != null)
                {
                    if (doc.Data != null && doc.Data.Any())
                    {
                        image = new ImageSourceConverter().ConvertFrom(doc.Data) as ImageSource;
                    }
                }
            }

            if (image is not null)
            {
                // Caption falls back to "Process" plus the pluralised type name when ButtonName is
                // blank. model() is called on each click, so every post uses a freshly built
                // model.
                host.CreatePanelAction(new PanelAction()
                {
                    Caption = (settings.ButtonName.NotWhiteSpaceOr($"Process {inflector.Pluralize(typeof(T).Name)}")),
                    ImageSource = image, 
                    OnExecute = (action) => PostEntities(model(), refresh, configurePost),
                });
            }
            else
            {
                host.CreatePanelAction(new PanelAction()
                {
                    Caption = (settings.ButtonName.NotWhiteSpaceOr($"Process {inflector.Pluralize(typeof(T).Name)}")),
                    ImageSource = PRS.Shared.Lucide.pencil,
                    OnExecute = (action) => PostEntities(model(), refresh, configurePost),
                });
            }
            
            // The import button needs three things: the engine type resolves, it implements the
            // open generic IPullerEngine<>, and ShowPullButton is set. It reuses the thumbnail or
            // falls back to a spreadsheet icon.
            if (engine.Get(out var enginetype, out var exception) 
                && enginetype.HasInterface(typeof(IPullerEngine<>)) 
                && settings.ShowPullButton)
            {
                host.CreatePanelAction(new PanelAction("Import " + inflector.Pluralize(typeof(T).Name), image ?? PRS.Shared.Lucide.xls,
                    (action) => PullEntities<T>(refresh)));
            }

            if (settings.ShowClearButton)
            {
                if(image is not null)
                {
                    host.CreatePanelAction(new PanelAction()
                    {
                        Caption = "Clear Posted Flag",
                        ImageSource = image, 
                        OnExecute = (action) =>
                        {
                            // Every other table in the model is set to not default. Then T is
                            // loaded with only its required columns and the four posted fields, so
                            // the loaded entities carry the fields being reset. Every row the
                            // model loads for T is reset, saved together under one note, and the
                            // view is refreshed.
                            var md = model();
                            foreach (var (_, table) in md.ModelTables)
                            {
                                table.IsDefault = false;
                            }

                            md.SetColumns<T>(Columns.Required<T>().Add(x => x.PostedStatus)
                                .Add(x => x.PostedReference)
                                .Add(x => x.PostedNote)
                                .Add(x => x.Posted));
                            md.SetIsDefault<T>(true);
                            md.LoadModel();
                            var entities = md.GetTable<T>().ToArray<T>();
                            foreach(var entity in entities)
                            {
                                entity.PostedStatus = PostedStatus.NotPosted;
                                entity.PostedReference = "";
                                entity.PostedNote = "";
                                // DateTime.MinValue is used as the "not posted" date, alongside
                                // the NotPosted status and empty reference and note.
                                entity.Posted = DateTime.MinValue;
                            }
                            Client.Save(entities, "Cleared posted flag");
                            refresh();
                        }
                    });
                }
                else
                {
                    // Same clear action as above, but with the refresh icon because there is no
                    // thumbnail.
                    host.CreatePanelAction(new PanelAction()
                    {
                        Caption = "Clear Posted Flag",
                        ImageSource = PRS.Shared.Lucide.refresh_cw,
                        OnExecute = (action) =>
                        {
                            var md = model();
                            foreach (var (_, table) in md.ModelTables)
                            {
                                table.IsDefault = false;
                            }

                            md.SetColumns<T>(Columns.Required<T>().Add(x => x.PostedStatus)
                                .Add(x => x.PostedReference)
                                .Add(x => x.PostedNote)
                                .Add(x => x.Posted));
                            md.SetIsDefault<T>(true);
                            md.LoadModel();
                            var entities = md.GetTable<T>().ToArray<T>();
                            foreach(var entity in entities)
                            {
                                entity.PostedStatus = PostedStatus.NotPosted;
                                entity.PostedReference = "";
                                entity.PostedNote = "";
                                entity.Posted = DateTime.MinValue;
                            }
                            Client.Save(entities, "Cleared posted flag");
                            refresh();
                        }
                    });
                
                }
            }
        }

        // The setup action does not depend on PosterType, so posting can be configured before any
        // poster is chosen.
        if (configurePost != null)
        {
            host.CreateSetupAction(new PanelAction()
            {
                Caption = $"Configure {typeof(T).Name.Neatify()} Processing",
                OnExecute = (action) => configurePost()
            });
        }
    }

    /// <summary>
    /// Loads T's postable settings, opens them for editing in a dynamic grid, and saves them only
    /// when the edit is confirmed.
    /// </summary>
    public static void ConfigurePost<T>() where T : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    {
        var settings = PosterUtils.LoadPostableSettings<T>();
        // The grid is created for the open DynamicGrid<> type and cast with as; the null-forgiving
        // operator assumes the cast gives a DynamicGrid<PostableSettings>.
        var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicGrid<>), typeof(PostableSettings)) as DynamicGrid<PostableSettings>;
        if (grid!.EditItems([settings]))
        {
            PosterUtils.SavePostableSettings<T>(settings);
        }
    }

    public static void CreateToolbarButtons<T>(IPanelHost host, Func<IDataModel<T>> model, Action refresh,
        bool allowConfig) where T : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    {
        // Overload that turns a flag into the callback: true supplies ConfigurePost<T> as the
        // configure action, false supplies null, which hides the setup action and the configure
        // prompts.
        CreateToolbarButtons<T>(host, model, refresh, allowConfig ? () => ConfigurePost<T>() : null);
    }

    /// <summary>
    /// Adds a status icon column to a grid of T. The two hidden columns make the grid load
    /// PostedStatus and PostedNote even when they are not shown, because the icon and tooltip read
    /// them from each row.
    /// </summary>
    public static void AddPostColumn<T>(DynamicGrid<T> grid) where T : Entity, IPostable, ObmeLor.Core.IRemotable, IPersistent, new()
    {
        grid.HiddenColumns.Add(x => x.PostedStatus);
        grid.HiddenColumns.Add(x => x.PostedNote);
        grid.ActionColumns.Add(new DynamicImageColumn(row =>
        {
            if (row is null)
            {
                // A null row is the column header, which shows the generic post icon.
                return post;
            }
            
            // The refresh used here is the static icon field. NotPosted and any other unlisted
            // status return null, so no icon is drawn.
            return row.Get<T, PostedStatus>(x => x.PostedStatus, true) switch
            {
                PostedStatus.Error => warning,
                PostedStatus.PostedOK => tick,
                PostedStatus.Repost => refresh,
                _ => null
            };
        }, null)
        {
            // Tooltips follow the icon logic. The header shows the neatified type name with
            // "Processed Status", and Error and Repost rows append their PostedNote, such as "Post
            // failed: " plus the note.
            ToolTip = (column, row) =>
            {
                if (row is null)
                {
                    return column.TextToolTip($"{typeof(T).Name.Neatify()} Processed Status");
                }
                
                return column.TextToolTip(row.Get<T, PostedStatus>(x => x.PostedStatus, true) switch
                {
                    PostedStatus.Error => "Post failed: " + row.Get<T, string>(x => x.PostedNote, true),
                    PostedStatus.Repost => "Repost required: " + row.Get<T, string>(x => x.PostedNote, true), 
                    PostedStatus.PostedOK => "Processed", 
                    _ => "Not posted yet"
                });
            }
        });
    }
}
