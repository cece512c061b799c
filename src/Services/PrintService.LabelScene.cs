/*
 * Tracks one label's layout through a measure-then-apply cycle. A first pass records where each
 * element would land, Resolve turns the saved edits for the label's variant into clamped offsets
 * and sizes, and a replay pass draws the label with those edits. BeginLabel resets everything
 * unless BeginApply or BeginPassiveReplay asked to keep state for the replay. Note picks the
 * variant and mode, the Record and Note methods gather data only in their matching mode, and
 * EndLabel packs the result into an EditOutcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using pridevio.Models;

namespace pridevio.Services
{
    public sealed partial class PrintService
    {
        internal sealed partial record EditOutcome
        {
        }

        /// <summary>
        /// Per-element report. Auto is the unedited box and Final the resolved box. Size is the
        /// applied size step, or the applied QR step for the QR. DxDots and DyDots are offsets in
        /// device dots, and Clamp is null when nothing was limited.
        /// </summary>
        internal readonly record struct EditedElement(string Id, RectangleF Auto, RectangleF Final, bool Edited, int Size, int DxDots, int DyDots, string Clamp, float Pad = 0f);

        /// <summary>
        /// One instance serves one label at a time: callers bracket each pass with BeginLabel and
        /// EndLabel, and a replay pass reuses what the measure pass stored.
        /// </summary>
        private sealed class LabelScene
        {
            private readonly LabelSet _set;
            private readonly LabelSceneMode _startMode;
            /// <summary>
            /// Variant seen in the measure pass, kept across BeginApply so Note can spot a replay
            /// that produces a different variant.
            /// </summary>
            private LabelVariantKey? _measured;
            /// <summary>
            /// Set by BeginApply or BeginPassiveReplay so the next BeginLabel keeps the measured
            /// state; that BeginLabel or EndLabel clears it.
            /// </summary>
            private bool _keepMode;
            /// <summary>
            /// Reason edits were not applied; when set, EndLabel reports zero applied edits.
            /// </summary>
            private string _skip;
            private int _qrRequested;
            private int _qrApplied;
            private bool _qrSizeClamped;
            private int? _qrModuleDots;
            private EditOutcome _draft;
            private Dictionary<string, RectangleF> _inks;
            private readonly List<SceneElement> _elements = new List<SceneElement>();
            /// <summary>
            /// Edits replayed in Apply mode; Resolve stores only elements that actually move or
            /// resize.
            /// </summary>
            private readonly Dictionary<LabelElement, SceneEdit> _applied = new Dictionary<LabelElement, SceneEdit>();

            public LabelScene(LabelSet set, LabelSceneMode mode)
            {
                _set = set;
                _startMode = mode;
                Mode = mode;
            }

            public LabelSceneMode Mode { get; private set; }

            public bool Collect { get; init; }

            public LabelVariantKey? Variant { get; private set; }

            public bool HasEditsForVariant { get; private set; }

            public bool Draws => Mode is not (LabelSceneMode.Measure or LabelSceneMode.Describe);

            public RectangleF Clamp { get; set; }

            public Bitmap Canvas { get; set; }

            public EditOutcome Outcome { get; private set; }

            public void BeginLabel()
            {
                // Replay pass: only the variant is cleared, so Note can take the new one and
                // compare it with _measured; elements, applied edits and the draft stay.
                if (_keepMode)
                {
                    _keepMode = false;
                    Variant = null;
                    return;
                }
                Variant = null;
                HasEditsForVariant = false;
                Mode = _startMode;
                _elements.Clear();
                _applied.Clear();
                _measured = null;
                _skip = null;
                _qrRequested = 0;
                _qrApplied = 0;
                _qrSizeClamped = false;
                _qrModuleDots = null;
                _draft = null;
                _inks = null;
                Outcome = null;
            }

            public void Note(LabelVariantKey variant)
            {
                // Only the first variant noted in a pass counts.
                if (Variant.HasValue)
                {
                    return;
                }
                Variant = variant;
                if (Mode == LabelSceneMode.Auto)
                {
                    HasEditsForVariant = _set?.HasEditsFor(variant) ?? false;
                    // Measure when edits exist or collection was requested; otherwise draw
                    // passively with nothing to record.
                    Mode = HasEditsForVariant || Collect ? LabelSceneMode.Measure : LabelSceneMode.Passive;
                    return;
                }
                // A replay whose variant differs from the measured one would place edits meant for
                // another layout, so it falls back to passive drawing with skip reason "mismatch".
                if (Mode == LabelSceneMode.Apply && _measured is { } measured && measured != variant)
                {
                    Mode = LabelSceneMode.Passive;
                    _skip = "mismatch";
                    _applied.Clear();
                }
            }

            public ElementEdit EditOf(LabelElement element)
            {
                if (Variant is not { } variant || !variant.Allows(element))
                {
                    return null;
                }
                return _set?.FindEdit(variant, element);
            }

            public void Record(SceneElement element)
            {
                if (Mode != LabelSceneMode.Measure)
                {
                    return;
                }
                // The first record for an Id wins; later duplicates are dropped.
                foreach (SceneElement existing in _elements)
                {
                    if (existing.Id == element.Id)
                    {
                        return;
                    }
                }
                _elements.Add(element);
            }

            public void RecordQr(RectangleF zone, int moduleDots, float quiet)
            {
                if (Mode != LabelSceneMode.Measure)
                {
                    return;
                }
                // The first module size recorded in the pass is kept.
                _qrModuleDots ??= moduleDots;
                Record(new SceneElement(LabelElement.Qr, new SceneShape(zone, null, quiet), null));
            }

            /// <summary>
            /// In Measure this is the step the user asked for; in Apply it is the step that fit
            /// during measurement; otherwise no size change.
            /// </summary>
            public int QrSizeStep() => Mode switch
            {
                LabelSceneMode.Measure => EditOf(LabelElement.Qr)?.Size ?? 0,
                LabelSceneMode.Apply => _qrApplied,
                _ => 0,
            };

            public void NoteQrSize(int requested, int applied)
            {
                if (Mode != LabelSceneMode.Measure)
                {
                    return;
                }
                _qrRequested = requested;
                _qrApplied = applied;
                // For example, requested 3 and applied 2 marks the QR as clamped, and Resolve then
                // tags its clamp with "size".
                _qrSizeClamped = applied != requested;
            }

            public void NoteQrSizeUnsupported()
            {
                // Records the requested step with 0 applied, so any nonzero request counts as
                // clamped.
                NoteQrSize(QrSizeStep(), 0);
            }

            public SceneEdit? Applied(LabelElement element)
            {
                if (Mode != LabelSceneMode.Apply || !_applied.TryGetValue(element, out SceneEdit edit))
                {
                    return null;
                }
                return edit;
            }

            public void Resolve(float unitsPerMm, float devicePerUnit)
            {
                if (Variant is not { } variant)
                {
                    return;
                }
                // Falls back to 1 when the scale is non-positive, NaN or infinite, so dot-to-unit
                // conversions later never divide by zero or produce non-finite values.
                float device = devicePerUnit > 0f && float.IsFinite(devicePerUnit) ? devicePerUnit : 1f;
                EditResolver.Item[] items = new EditResolver.Item[_elements.Count];
                for (int i = 0; i < _elements.Count; i++)
                {
                    SceneElement element = _elements[i];
                    LabelElement id = element.Id;
                    ElementEdit edit = _set?.FindEdit(variant, id);
                    bool isQr = id == LabelElement.Qr;
                    // A QR edit counts as edited when it is not the identity edit or when a QR
                    // size step was applied.
                    bool edited = edit is not null && (!id.IsIdentity(edit) || isQr && _qrApplied != 0);
                    int dx = edit is null ? 0 : TenthMmToDots(edit.DxTenthMm, unitsPerMm, device);
                    int dy = edit is null ? 0 : TenthMmToDots(edit.DyTenthMm, unitsPerMm, device);
                    // QR sizing runs through _qrApplied, so the resolver always gets the identity
                    // size for it.
                    int size = isQr || edit is null ? id.IdentitySize : edit.Size;
                    // Non-QR elements let the resolver ask for their rectangle at any size step;
                    // null means no shape exists at that step.
                    Func<int, RectangleF?> shapeAt = isQr
                        ? null
                        : step => element.ShapeAt(step) is { } shape ? shape.Rect : (RectangleF?)null;
                    items[i] = new EditResolver.Item(id.Name, isQr, element.Auto.Rect, edited, dx, dy, size, id.IdentitySize, id.SizeStep, shapeAt);
                }

                // Results line up with items by index, which is why the loop below indexes results
                // with the _elements position.
                EditResolver.Result[] results = EditResolver.Resolve(items, Clamp, device);
                List<EditedElement> elements = new List<EditedElement>(results.Length);
                List<string> clamps = new List<string>();
                int applied = 0;
                // Output follows the Known order, whatever order the elements were recorded in.
                foreach (LabelElement known in LabelElement.Known)
                {
                    for (int x = 0; x < _elements.Count; x++)
                    {
                        if (_elements[x].Id != known)
                        {
                            continue;
                        }
                        EditResolver.Result result = results[x];
                        bool isQr = known == LabelElement.Qr;
                        string clamp = result.Clamp;
                        if (isQr && _qrSizeClamped)
                        {
                            clamp = clamp == null ? "size" : "size+" + clamp;
                        }
                        SceneShape auto = _elements[x].Auto;
                        SceneShape shape = isQr ? auto : _elements[x].ShapeAt(result.Size).GetValueOrDefault(auto);
                        // A size step counts as a resize only if it differs from identity and
                        // actually changed the shape.
                        bool resized = !isQr && result.Size != known.IdentitySize && !shape.Equals(auto);
                        int size = resized ? result.Size : known.IdentitySize;
                        // A requested size that had no effect is flagged "size", unless the clamp
                        // already starts with "size".
                        if (!isQr && !resized && items[x].Size != known.IdentitySize
                            && clamp?.StartsWith("size", StringComparison.Ordinal) != true)
                        {
                            clamp = clamp == null ? "size" : "size+" + clamp;
                        }
                        // Only moved elements, resized ones or a QR with an applied step are
                        // stored for replay and counted as applied.
                        if (result.DxDots != 0 || result.DyDots != 0 || (isQr ? _qrApplied != 0 : resized))
                        {
                            applied++;
                            // Offsets are kept in dots and in units; for example, 6 dots at a
                            // device scale of 2 gives 3 units.
                            _applied[known] = new SceneEdit(size, result.DxDots, result.DyDots, result.DxDots / device, result.DyDots / device, resized ? shape : auto);
                        }
                        if (clamp != null)
                        {
                            // Entries look like name:clamp and are joined with commas into the
                            // outcome.
                            clamps.Add(known.Name + ":" + clamp);
                        }
                        elements.Add(new EditedElement(
                            known.Name,
                            items[x].Auto,
                            result.Final,
                            items[x].Edited || isQr && _qrRequested != 0,
                            isQr ? _qrApplied : size,
                            result.DxDots,
                            result.DyDots,
                            clamp,
                            resized ? shape.Pad : auto.Pad));
                    }
                }

                // The draft waits until EndLabel, which may zero its applied count if the replay
                // is skipped.
                _draft = new EditOutcome(variant, applied, clamps.Count == 0 ? null : string.Join(",", clamps), null, elements, Clamp, unitsPerMm, device, _qrModuleDots);
            }

            public void BeginApply()
            {
                // Clearing Variant lets Note take the replay's variant and compare it with the
                // measured one.
                _measured = Variant;
                Variant = null;
                Mode = LabelSceneMode.Apply;
                _keepMode = true;
            }

            public void BeginPassiveReplay(string reason)
            {
                // Replays without edits: applied edits and collected ink are discarded, and the
                // reason becomes the skip.
                _measured = Variant;
                Variant = null;
                Mode = LabelSceneMode.Passive;
                _keepMode = true;
                _skip = reason;
                _applied.Clear();
                _inks = null;
            }

            public void NoteInk(LabelElement element, RectangleF box)
            {
                NoteInkPart(element.Name, box);
            }

            public void NoteInkPart(string key, RectangleF box)
            {
                // Ink is collected only when requested and only in modes that actually draw.
                if (!Collect || !Draws)
                {
                    return;
                }
                _inks ??= new Dictionary<string, RectangleF>(StringComparer.Ordinal);
                // Repeated boxes under one key grow into their union; for example, boxes at x 0–10
                // and x 5–20 become x 0–20.
                _inks[key] = _inks.TryGetValue(key, out RectangleF prior) ? RectangleF.Union(prior, box) : box;
            }

            public void EndLabel()
            {
                _keepMode = false;
                // Prefers the measured variant and falls back to the current one, or the default
                // when none was noted.
                LabelVariantKey variant = _measured ?? Variant.GetValueOrDefault();
                if (_draft is null)
                {
                    // No Resolve ran, so the outcome has no elements and zero scales.
                    Outcome = new EditOutcome(variant, 0, null, _skip, Array.Empty<EditedElement>(), Clamp, 0f, 0f, null);
                }
                else if (_skip != null)
                {
                    Outcome = _draft with { Applied = 0, Skip = _skip };
                }
                else
                {
                    Outcome = _draft;
                }
                if (_inks != null)
                {
                    // The ink map is copied so that later NoteInkPart calls on this scene cannot
                    // change a returned outcome.
                    Outcome = Outcome with { Inks = new Dictionary<string, RectangleF>(_inks, StringComparer.Ordinal) };
                }
            }
        }
    }
}
