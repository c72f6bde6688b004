/*
 * Builds a toolbar button that opens a popup for filing a stored meeting's notes into an Obsidian
 * vault folder, under a customer name. Each click builds a fresh Panel from the meeting the
 * delegate returns at that moment. The panel shows either a folder picker or a customer form. Any
 * state change calls Render again, which rebuilds the whole content into one host control. Save
 * hands the work to ObsidianExport.Sync and records the filing in the shared AppSettings under the
 * transcript id; the folder and transcript choice are stored there too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Ixletec.Core;

namespace Ixletec.App
{
    public static class ObsidianPanel
    {
        /// <summary>
        /// The meeting is passed as a delegate, so each opening reads whichever meeting is current
        /// then, while one popup instance is reused across openings.
        /// </summary>
        public static System.Windows.Controls.Button Button(Func<StoredTranscript> meeting)
        {
            // Declared before assignment so the click lambda can capture the button and use it as
            // the popup's placement target.
            System.Windows.Controls.Button button = null;
            var popup = new Popup
            {
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = 6,
                PopupAnimation = PopupAnimation.Fade
            };
            var closedAt = DateTime.MinValue;
            // Starting from DateTime.MinValue means the first click always opens the popup; later,
            // a close less than 300 ms before a click counts as that same click.
            popup.Closed += (_, _) => closedAt = DateTime.UtcNow;

            button = Ui.IconButton("\uE896", "File the notes in Obsidian, under a customer", () =>
            {
                // A click that just closed the popup should not reopen it.
                if ((DateTime.UtcNow - closedAt).TotalMilliseconds < 300) return;

                popup.PlacementTarget = button;
                // A new Panel on each opening resets the saved path and error message, while the
                // customer is reloaded from the stored filings.
                popup.Child = new Panel(meeting(), popup).Root;
                popup.IsOpen = true;
            }, 15);
            return button;
        }

        private sealed class Panel
        {
            private readonly StoredTranscript _stored;
            private readonly Popup _popup;
            private string _customer;
            /// <summary>
            /// Path of the note written or kept by the last Save, or null; it switches the footer
            /// to "Save again" with an Explorer link. _problem holds the error line shown after a
            /// failed save.
            /// </summary>
            private string _saved;
            private string _problem;
            public readonly Border Root;
            private readonly AppSettings _settings = AppSettings.Shared;
            private readonly ContentControl _host = new ContentControl();

            public Panel(StoredTranscript stored, Popup popup)
            {
                _stored = stored;
                _popup = popup;
                // Starts from the customer this transcript id was last filed under, or empty when
                // it has never been filed.
                _customer = _settings.ObsidianFilings.GetValueOrDefault(stored.Id)?.Customer ?? "";
                Root = Ui.With(Ui.Card(_host, 18, "Surface"), c =>
                {
                    c.Width = 340;
                    c.Margin = new Thickness(12);
                    c.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.16 };
                });
                Render();
            }

            /// <summary>
            /// Read fresh on each use, so a folder chosen in the dialog takes effect at the next
            /// Render.
            /// </summary>
            private string Folder => _settings.ObsidianFolder.Trim();

            private void Render()
            {
                var badge = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9) };
                badge.Child = Ui.With(Ui.Icon("\uE896", 13, null), i =>
                {
                    i.HorizontalAlignment = HorizontalAlignment.Center;
                    i.VerticalAlignment = VerticalAlignment.Center;
                });
                badge.SetResourceReference(Border.BackgroundProperty, "Lavender");

                var header = Ui.Row(10, new UIElement[]
                {
                    badge,
                    Ui.Stack(1, new UIElement[]
                    {
                        Ui.Text("File in Obsidian", 13, FontWeights.SemiBold, false, false),
                        Ui.Text("A copy of these notes, under the customer.", 11, null, true, true)
                    })
                });
                var body = Ui.Stack(12, new UIElement[] { header });

                if (Folder.Length == 0)
                {
                    body.Children.Add(Ui.Text("Choose the folder in your Obsidian vault that holds your customers. Notes are filed there as letter › customer › date and title.", 11.5, null, true, true));
                    body.Children.Add(Primary("Choose folder…", () =>
                    {
                        // The popup must stay open while the modal dialog has focus, or it would
                        // close under the dialog. Render runs afterwards either way, so a
                        // cancelled dialog shows the same prompt again.
                        _popup.StaysOpen = true;
                        var dialog = new OpenFolderDialog { Title = "The folder in your Obsidian vault that holds your customers" };
                        if (dialog.ShowDialog() == true)
                            _settings.ObsidianFolder = dialog.FolderName;
                        _popup.StaysOpen = false;
                        Render();
                    }));
                    _host.Content = body;
                    return;
                }

                var root = Folder;
                var where = Ui.Text("", 11, null, true, true);
                System.Windows.Controls.Button save = null;

                void ShowWhere()
                {
                    // Destination may return null, for example when no customer is typed yet; the
                    // path line is then hidden rather than left showing stale text.
                    var destination = ObsidianExport.Destination(root, _customer, _stored.Title, _stored.Transcript.StartedAt);
                    where.Text = destination == null ? "" : "📁 " + Relative(destination, root);
                    where.Visibility = destination == null ? Visibility.Collapsed : Visibility.Visible;
                }

                var field = Ui.Field(_customer, v =>
                {
                    _customer = v;
                    ShowWhere();
                    // save is only assigned further down in Render, so this guard covers the
                    // callback running before then; a blank or whitespace-only customer disables
                    // saving.
                    if (save != null) save.IsEnabled = v.Trim().Length > 0;
                }, "Customer", false, null);
                field.KeyDown += (_, e) =>
                {
                    // Enter goes straight to Save, which repeats the folder and customer checks
                    // itself.
                    if (e.Key == Key.Enter) Save();
                };

                var customerRow = new DockPanel();
                // Existing customers are read from disk once per Render; the drop-down button
                // appears only when the folder has at least one.
                var known = ObsidianExport.Customers(root);
                if (known.Count > 0)
                {
                    System.Windows.Controls.Button pick = null;
                    pick = Ui.IconButton("\uE70D", "Customers already in the folder", () =>
                    {
                        var menu = new ContextMenu { PlacementTarget = pick, Placement = PlacementMode.Bottom };
                        foreach (var name in known)
                        {
                            menu.Items.Add(Ui.With(new MenuItem { Header = name }, m =>
                            {
                                m.Click += (_, _) =>
                                {
                                    _customer = name;
                                    field.Text = name;
                                    // Puts the caret after the picked name so typing continues at
                                    // the end.
                                    field.CaretIndex = name.Length;
                                };
                            }));
                        }
                        menu.IsOpen = true;
                    }, 10);
                    pick.Margin = new Thickness(6, 0, 0, 0);
                    // Docked right and added before the field, so the field, as last child, fills
                    // the rest of the row.
                    DockPanel.SetDock(pick, Dock.Right);
                    customerRow.Children.Add(pick);
                }
                customerRow.Children.Add(field);
                body.Children.Add(customerRow);
                body.Children.Add(where);
                ShowWhere();

                // The switch writes the setting straight away; Save reads it from settings, not
                // from this control.
                var includeTranscript = Ui.Switch(_settings.ObsidianIncludesTranscript, v => _settings.ObsidianIncludesTranscript = v);
                body.Children.Add(Ui.Row(8, new UIElement[]
                {
                    includeTranscript,
                    Ui.Text("Include the transcript", 12, null, false, false)
                }));

                // Warns that a meeting without a summary still files, but only with its details.
                if (string.IsNullOrWhiteSpace(_stored.Transcript.Summary))
                {
                    body.Children.Add(Ui.With(Ui.Text("This meeting has no notes yet, so the note holds only its details.", 11, null, false, true),
                        t => t.Foreground = new SolidColorBrush(Color.FromRgb(224, 122, 16))));
                }
                if (_problem != null)
                {
                    body.Children.Add(Ui.With(Ui.Text(_problem, 11, null, false, true),
                        t => t.Foreground = new SolidColorBrush(Color.FromRgb(224, 122, 16))));
                }

                // Reassigning save here is what makes the field callback's guard start updating
                // this button.
                save = Primary(_saved == null ? "Save note" : "Save again", Save);
                save.IsEnabled = _customer.Trim().Length > 0;
                var footer = new DockPanel { LastChildFill = false };
                DockPanel.SetDock(save, Dock.Left);
                footer.Children.Add(save);

                // Copied into a local so the Explorer action keeps the path from this render.
                var file = _saved;
                if (file != null)
                {
                    var saved = Ui.Row(4, new UIElement[]
                    {
                        Ui.Icon("\uE73E", 11, "Muted"),
                        Ui.Text("Saved", 11, FontWeights.Medium, true, false)
                    });
                    saved.Margin = new Thickness(8, 0, 0, 0);
                    saved.VerticalAlignment = VerticalAlignment.Center;
                    DockPanel.SetDock(saved, Dock.Left);
                    footer.Children.Add(saved);

                    var show = Ui.Plain(Ui.Text("Show in Explorer", 11, FontWeights.Medium, true, false), () =>
                    {
                        try
                        {
                            // explorer.exe /select,"path" opens the containing folder with the
                            // file highlighted; any failure to start it is ignored.
                            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
                        }
                        catch (Exception)
                        {
                        }
                    });
                    DockPanel.SetDock(show, Dock.Right);
                    footer.Children.Add(show);
                }
                body.Children.Add(footer);
                _host.Content = body;

                if (_saved == null)
                {
                    // Focus has to wait for Loaded because the field is not in the visual tree
                    // yet; this only happens before the first save, so a re-render after saving
                    // does not steal focus.
                    field.Loaded += (_, _) =>
                    {
                        field.Focus();
                        field.CaretIndex = field.Text.Length;
                    };
                }
            }

            private void Save()
            {
                var root = Folder;
                if (root.Length == 0 || _customer.Trim().Length == 0) return;

                var filings = _settings.ObsidianFilings;
                // The filing is reused when this transcript was filed before, otherwise a new one
                // is made. It is stored back under the id and the settings property reassigned
                // whatever the outcome.
                var filing = filings.GetValueOrDefault(_stored.Id) ?? new ObsidianFiling();
                var outcome = ObsidianExport.Sync(_stored.Transcript, filing, root, _settings.ObsidianIncludesTranscript, _customer, true);
                filings[_stored.Id] = filing;
                _settings.ObsidianFilings = filings;

                if (outcome is ObsidianExport.Outcome.Filed filed)
                {
                    _saved = filed.Path;
                }
                else
                {
                    // When this sync files nothing, an earlier note that still exists on disk
                    // keeps the footer at "Saved". The error line appears only when no file is
                    // known at all.
                    var previous = filing.Path;
                    _saved = previous != null && File.Exists(previous) ? previous : null;
                }
                _problem = _saved == null ? "The note could not be written to " + root + "." : null;
                Log.File($"obsidian: {outcome}");
                // Rendering again rebuilds the footer and the error line from _saved and _problem.
                Render();
            }

            /// <summary>
            /// Shows the path relative to the vault folder, with separators as arrows: root
            /// C:\Vault\Customers and path C:\Vault\Customers\A\Acme\note.md give "A › Acme ›
            /// note.md".
            /// </summary>
            private static string Relative(string path, string root) =>
                string.Join(" › ", Path.GetRelativePath(root, path).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }));

            /// <summary>
            /// A pill-shaped button using the Ink background and Surface text resources, left
            /// aligned, with the padding on the inner border.
            /// </summary>
            private static System.Windows.Controls.Button Primary(string title, Action onClick)
            {
                var label = Ui.Text(title, 12, FontWeights.Medium, false, false);
                label.SetResourceReference(TextBlock.ForegroundProperty, "Surface");
                var face = Ui.Capsule(new Border { Padding = new Thickness(12, 6, 12, 6), Child = label });
                face.SetResourceReference(Border.BackgroundProperty, "Ink");
                var button = Ui.Plain(face, onClick);
                button.Padding = new Thickness(0);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                // Fades the face to 40% while disabled, which includes the first IsEnabled = false
                // set during Render.
                button.IsEnabledChanged += (_, e) => face.Opacity = (bool)e.NewValue ? 1 : 0.4;
                return button;
            }
        }
    }
}
