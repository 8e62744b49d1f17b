/*
 * Builds Zebra ZPL for a fixed 812×406-dot Harmonized case label from a HarmonizedLabelModel, in
 * either a validation-only or a production variant. Both public render paths run the same order of
 * steps: preflight validation plus this renderer's own capacity checks, GS1 data construction,
 * per-model layout selection, geometry QA, then ZPL assembly. Any preflight error or geometry
 * failure throws before any ZPL is produced. Text placement uses the same word-wrapping and
 * font-fitting planners during validation and during drawing, so a model that passes the capacity
 * checks should also draw without tripping the render-time overflow guards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MelteFen.Application;
using MelteFen.Domain;
namespace MelteFen.Printing
{
    /// <summary>
    /// Serves as both a template renderer and a plain label renderer, but only the Harmonized entry
    /// points produce output. The plain ILabelRenderer path is closed off on purpose.
    /// </summary>
    public sealed class PeldelinHarmonized2024UsRenderer : ILabelTemplateRenderer, ILabelRenderer
    {
        /// <summary>
        /// Each renderer instance creates its own helper services. All later calls on them are
        /// instance calls, so the renderer holds no static state beyond these.
        /// </summary>
        private readonly HarmonizedPreflightService _preflight = new HarmonizedPreflightService();
        private readonly PeldelinVoicePickCodeService _voicePick = new PeldelinVoicePickCodeService();
        private readonly HarmonizedGeometryValidator _geometry = new HarmonizedGeometryValidator();
        private readonly HarmonizedProductionReadinessService _readiness = new HarmonizedProductionReadinessService();
        public string RendererKey { get { return "peldelin_harmonized_2024_us"; } }
        public string TemplateId { get { return "peldelin_harmonized_2024_us"; } }
        public string TemplateVersion { get { return "1"; } }
        public LabelTemplateLayout Layout { get { return null; } }
        /// <summary>
        /// A new layout is created on every access. It is always the parameterless default, not the
        /// per-model variant chosen during rendering.
        /// </summary>
        public HarmonizedLayoutDefinition HarmonizedLayout { get { return PeldelinHarmonized2024UsLayout.Create(); } }
        /// <summary>
        /// Returns a fresh metadata object on every read. Its identity fields reuse RendererKey,
        /// TemplateId and TemplateVersion, and its size fields come from the layout constants, so
        /// those values stay in step.
        /// </summary>
        public LabelTemplate Metadata { get { return new LabelTemplate { TemplateId = TemplateId, Name = "PELDELIN Harmonized 2024 — U.S.", RendererKey = RendererKey, TemplateVersion = TemplateVersion, Description = "Official-artwork-derived PELDELIN Harmonized 2024 U.S. case-label implementation with a documented non-blocking artwork clarification.", IntendedUse = "Supported structured single-origin USA, Mexico, and Canada Harmonized case-label jobs", Dpi = PeldelinHarmonized2024UsLayout.Dpi, WidthDots = PeldelinHarmonized2024UsLayout.WidthDots, HeightDots = PeldelinHarmonized2024UsLayout.HeightDots, Active = true, RequiresUpc = false, SupportsQr = false, SupportsVoicePick = true, ValidationStatus = "Core barcode/data physical evidence retained; Stage 6D-7 physical output accepted with a narrow Stage 6D-8 GS1 HRI visual refinement pending Mac and one-label physical confirmation; Voice Pick verified; artwork GTIN clarification pending and non-blocking", SoftwareLayoutQaStatus = "1.0.0 Stage 6D-8 GS1 HRI refinement candidate software QA" }; } }
        /// <summary>
        /// Always throws. Callers must go through RenderValidation or RenderProduction, which need
        /// the richer HarmonizedLabelModel and the readiness checks.
        /// </summary>
        string ILabelRenderer.Render(LabelModel model, int quantity) { throw new InvalidOperationException("PELDELIN Harmonized 2024 U.S. requires the standards-domain compatibility and production-readiness path."); }
        /// <summary>
        /// Produces proof ZPL that is never marked printable. Production readiness is still
        /// evaluated against the current renderer policy so that any blocker messages can be
        /// reported alongside the output.
        /// </summary>
        public HarmonizedRenderResult RenderValidation(HarmonizedLabelModel model, int quantity)
        {
            if (model == null) throw new ArgumentNullException("model");
            // Quantity must be between 1 and 10000 inclusive. It ends up in the ^PQ print-quantity
            // command.
            if (quantity <= 0 || quantity > 10000) throw new ArgumentOutOfRangeException("quantity");
            // Capacity errors are added to the same preflight result before HasErrors is checked.
            // DescribeErrors can therefore report schema and allocation problems together in a
            // single exception.
            string voice; PreflightResult result = _preflight.Validate(model, out voice); ValidateImplementationCapacity(model, result); if (result.HasErrors) throw new InvalidOperationException(DescribeErrors(result));
            // The layout depends on the identifier display mode and on whether a grade is present.
            // The geometry validator checks this exact layout, and BuildZpl later draws with it.
            HarmonizedGs1Data gs1 = HarmonizedGs1DataBuilder.Build(model.CaseGtin14, model.Date, model.Lot); HarmonizedLayoutDefinition layout = PeldelinHarmonized2024UsLayout.Create(model.IdentifierDisplayMode, !string.IsNullOrWhiteSpace(model.Grade)); HarmonizedGeometryQaResult geometry = _geometry.Validate(model, gs1, layout); if (!geometry.Passed) throw new InvalidOperationException(string.Join(Environment.NewLine, geometry.Issues.Select(x => x.Message).ToArray()));
            var readiness = _readiness.EvaluateRenderer(_readiness.CurrentRendererPolicy());
            // ProductionBlocker joins only the messages with Blocker severity, separated by
            // spaces. It is empty when the policy reports no blockers.
            return new HarmonizedRenderResult { Model = model, Gs1Data = gs1, ComputedVoicePick = voice, VoicePickEvidence = _voicePick.GetEvidenceStatus(), Preflight = result, GeometryQa = geometry, Layout = layout, Zpl = BuildZpl(model, gs1, voice, layout, quantity, true), ProductionReadiness = readiness, ProductionPrintable = false, ProductionBlocker = string.Join(" ", readiness.Issues.Where(x => x.Severity == HarmonizedReadinessIssueSeverity.Blocker).Select(x => x.Message).ToArray()) };
        }
        /// <summary>
        /// Same pipeline as RenderValidation, but the caller supplies a readiness result that must
        /// contain no blockers. The output is marked printable and omits the validation-only
        /// markers.
        /// </summary>
        public HarmonizedRenderResult RenderProduction(HarmonizedLabelModel model, int quantity, HarmonizedReadinessResult readiness)
        {
            // Readiness is checked before the model, so a blocked readiness result throws even
            // when the model is null.
            if (readiness == null) throw new ArgumentNullException("readiness"); if (readiness.HasBlockers) throw new InvalidOperationException(string.Join(Environment.NewLine, readiness.Issues.Where(x => x.Severity == HarmonizedReadinessIssueSeverity.Blocker).Select(x => x.Message).ToArray()));
            if (model == null) throw new ArgumentNullException("model");
            if (quantity <= 0 || quantity > 10000) throw new ArgumentOutOfRangeException("quantity");
            string voice; PreflightResult result = _preflight.Validate(model, out voice); ValidateImplementationCapacity(model, result); if (result.HasErrors) throw new InvalidOperationException(DescribeErrors(result));
            HarmonizedGs1Data gs1 = HarmonizedGs1DataBuilder.Build(model.CaseGtin14, model.Date, model.Lot); HarmonizedLayoutDefinition layout = PeldelinHarmonized2024UsLayout.Create(model.IdentifierDisplayMode, !string.IsNullOrWhiteSpace(model.Grade)); HarmonizedGeometryQaResult geometry = _geometry.Validate(model, gs1, layout); if (!geometry.Passed) throw new InvalidOperationException(string.Join(Environment.NewLine, geometry.Issues.Select(x => x.Message).ToArray()));
            return new HarmonizedRenderResult { Model = model, Gs1Data = gs1, ComputedVoicePick = voice, VoicePickEvidence = _voicePick.GetEvidenceStatus(), Preflight = result, GeometryQa = geometry, Layout = layout, Zpl = BuildZpl(model, gs1, voice, layout, quantity, false), ProductionReadiness = readiness, ProductionPrintable = true, ProductionBlocker = string.Empty };
        }
        /// <summary>
        /// Exposes the default layout's named regions as plain rectangles, keyed by region name.
        /// </summary>
        public IList<ZplLayoutRegion> GetLayoutRegions() { return HarmonizedLayout.NamedRegions().Select(x => new ZplLayoutRegion { Name = x.Key, X = x.Value.X, Y = x.Value.Y, Width = x.Value.Width, Height = x.Value.Height }).ToList(); }
        /// <summary>
        /// Writes one ZPL format. It opens with ^XA, sets print width 812 and label length 406
        /// dots, sets label home to 0,0 and normal orientation, then emits fields and ends with ^PQ
        /// and ^XZ. Fields are drawn in a fixed order, and optional fields are skipped when their
        /// model values are blank.
        /// </summary>
        private static string BuildZpl(HarmonizedLabelModel model, HarmonizedGs1Data gs1, string voice, HarmonizedLayoutDefinition layout, int quantity, bool validationOnly)
        {
            StringBuilder zpl = new StringBuilder(); zpl.AppendLine("^XA"); zpl.AppendLine("^PW812"); zpl.AppendLine("^LL406"); zpl.AppendLine("^LH0,0"); zpl.AppendLine("^PON");
            // The ^FX lines are printer comments. They tag the output as validation or production
            // without printing anything.
            if (validationOnly) { zpl.AppendLine("^FX TEMPLATE=" + "peldelin_harmonized_2024_us" + " VERSION=" + "1" + " VALIDATION_ONLY^FS"); zpl.AppendLine("^FX VOICE_PICK_AUTHORITY_UNRESOLVED; NORMAL_PRODUCTION_PRINT_BLOCKED^FS"); }
            else { zpl.AppendLine("^FX TEMPLATE=" + "peldelin_harmonized_2024_us" + " VERSION=" + "1" + " PRODUCTION^FS"); zpl.AppendLine("^FX VOICE_PICK_METHOD_VERIFIED; ARTWORK_CLARIFICATION_PENDING_NON_BLOCKING^FS"); }
            // Code 128 in mode D (the GS1-128 mode) with a 2-dot module and 102-dot height, and
            // with the printer's interpretation line turned off. The +20 offset equals 10 modules
            // at 2 dots, which leaves the left quiet zone inside the allocation.
            zpl.AppendLine("^FO" + (layout.Gs1Allocation.X + 20).ToString() + "," + layout.Gs1Allocation.Y.ToString() + "^BY2,3,102^BCN,102,N,N,N,D^FD" + gs1.ZebraModeDFieldData + "^FS");
            // The human-readable GS1 text is drawn separately so that it can be fitted and
            // centered under the symbol.
            AppendGs1HumanReadable(zpl, layout.Gs1HumanReadable, gs1);
            // The maximum lengths passed here (75 and 90) match the limits that
            // ValidateImplementationCapacity enforces. Over-long text is rejected earlier rather
            // than cut here.
            AppendFitted(zpl, layout.Commodity, PeldelinHarmonizedTypography.CommodityHeight, PeldelinHarmonizedTypography.CommodityWidth, Join(model.Commodity, model.Variety, " - "), 75, false);
            AppendFitted(zpl, layout.Pack, PeldelinHarmonizedTypography.PackHeight, PeldelinHarmonizedTypography.PackWidth, model.PackDescription, 90, false);
            // The box thickness equals the box height, so the divider prints as a solid bar.
            zpl.AppendLine("^FO" + layout.Divider.X.ToString() + "," + layout.Divider.Y.ToString() + "^GB" + layout.Divider.Width.ToString() + "," + layout.Divider.Height.ToString() + "," + layout.Divider.Height.ToString() + ",B,0^FS");
            zpl.AppendLine("^FO" + layout.Origin.X.ToString() + "," + layout.Origin.Y.ToString() + "^GB" + layout.Origin.Width.ToString() + "," + layout.Origin.Height.ToString() + ",2,B,0^FS");
            // The origin text is placed inside a sub-area derived from the origin box, which is
            // drawn just above with a 2-dot border.
            AppendFitted(zpl, PeldelinHarmonized2024UsLayout.OriginTextAllocation(layout), PeldelinHarmonizedTypography.OriginHeight, PeldelinHarmonizedTypography.OriginWidth, StructuredOriginFormatter.FormatSingleOrigin(model.Origin), 50, false);
            AppendResponsibleParty(zpl, layout.ResponsibleParty, model.ResponsibleParty, model.FacilityLocation);
            if (!string.IsNullOrWhiteSpace(model.Grade)) AppendFitted(zpl, layout.Grade, PeldelinHarmonizedTypography.GradeHeight, PeldelinHarmonizedTypography.GradeWidth, "GRADE: " + model.Grade, 40, false);
            if (!string.IsNullOrWhiteSpace(model.Plu)) AppendFitted(zpl, layout.Plu, PeldelinHarmonizedTypography.PluHeight, PeldelinHarmonizedTypography.PluWidth, "PLU " + model.Plu.Trim(), 20, true);
            // A UPC is drawn only when one is supplied. The template metadata states that it is
            // not required.
            if (!string.IsNullOrWhiteSpace(model.UpcA)) AppendUpc(zpl, model.UpcA, layout.UpcAllocation);
            // AI 13 (packaging date) prints "PACK DATE". Every other date identifier prints "BEST
            // BEFORE".
            string dateLabel = model.Date.ApplicationIdentifier == Gs1DateApplicationIdentifier.PackagingDate13 ? "PACK DATE" : "BEST BEFORE";
            AppendFitted(zpl, layout.DateCaption, PeldelinHarmonizedTypography.DateCaptionHeight, PeldelinHarmonizedTypography.DateCaptionWidth, dateLabel, 24, true);
            DateTime parsedDate = ParseDate(model.Date.ValueYyMmDd);
            // For example, the value "240315" parses to 15 March 2024 and prints as "MAR 15",
            // using the invariant culture and upper case.
            AppendFitted(zpl, layout.DateValue, PeldelinHarmonizedTypography.DateValueHeight, PeldelinHarmonizedTypography.DateValueWidth, parsedDate.ToString("MMM dd", CultureInfo.InvariantCulture).ToUpperInvariant(), 8, true);
            zpl.AppendLine("^FO" + layout.VoicePick.X.ToString() + "," + layout.VoicePick.Y.ToString() + "^GB" + layout.VoicePick.Width.ToString() + "," + layout.VoicePick.Height.ToString() + ",3,B,0^FS");
            // Left-pads the voice pick code to four characters: "731" becomes "0731". The first
            // pair "07" is printed small, and the last pair "31" is printed large beside it.
            string padded = (voice ?? string.Empty).PadLeft(4, '0');
            zpl.AppendLine("^FO" + (layout.VoicePick.X + 8).ToString() + "," + (layout.VoicePick.Y + 31).ToString() + "^A0N," + PeldelinHarmonizedTypography.VoiceSmallHeight.ToString() + "," + PeldelinHarmonizedTypography.VoiceSmallWidth.ToString() + "^FD" + padded.Substring(0, 2) + "^FS");
            zpl.AppendLine("^FO" + (layout.VoicePick.X + 58).ToString() + "," + (layout.VoicePick.Y + 3).ToString() + "^A0N," + PeldelinHarmonizedTypography.VoiceDominantHeight.ToString() + "," + PeldelinHarmonizedTypography.VoiceDominantWidth.ToString() + "^FD" + padded.Substring(2, 2) + "^FS");
            string demoNotice = model.DemoNotice;
            // Validation output always carries a demo notice, falling back to a default text when
            // the model has none. Production output prints a notice only when the model supplies
            // one.
            if (validationOnly && string.IsNullOrWhiteSpace(demoNotice)) demoNotice = "DEMO - NOT FOR PRODUCT USE";
            if (!string.IsNullOrWhiteSpace(demoNotice)) AppendFitted(zpl, layout.DemoNotice, PeldelinHarmonizedTypography.DemoHeight, PeldelinHarmonizedTypography.DemoWidth, demoNotice, 32, false);
            // ^PQ sets the label count with pause 0, replicate 1 and no override, and ^XZ closes
            // the format.
            zpl.AppendLine("^PQ" + quantity.ToString() + ",0,1,N"); zpl.AppendLine("^XZ"); return zpl.ToString();
        }
        /// <summary>
        /// Measures the UPC footprint inside its allocation to find the barcode anchor. It then
        /// emits UPC-A from the first 11 characters of the trimmed value, and the printer adds the
        /// check digit and the interpretation line.
        /// </summary>
        private static void AppendUpc(StringBuilder zpl, string upc, System.Drawing.Rectangle allocation)
        {
            UpcTemplateFootprint footprint = TemplateGeometryMetrics.MeasureUpc(new ZplLayoutRegion { X = allocation.X, Y = allocation.Y, Width = allocation.Width, Height = allocation.Height }, PeldelinHarmonized2024UsLayout.UpcBarHeightDots, PeldelinHarmonized2024UsLayout.UpcModuleWidthDots, PeldelinHarmonized2024UsLayout.UpcHriHeightDots);
            zpl.AppendLine("^FO" + footprint.AnchorBounds.X.ToString() + "," + footprint.AnchorBounds.Y.ToString() + "^BY3,2," + PeldelinHarmonized2024UsLayout.UpcBarHeightDots.ToString() + "^BUN," + PeldelinHarmonized2024UsLayout.UpcBarHeightDots.ToString() + ",Y,N,Y^FD" + upc.Trim().Substring(0, 11) + "^FS");
        }
        /// <summary>
        /// Fits a single line of text into an allocation at a fixed height, narrowing the font
        /// width and limiting the text to maximumLength as TemplateGeometryMetrics decides. It
        /// emits nothing when the fitted text is empty.
        /// </summary>
        private static void AppendFitted(StringBuilder zpl, System.Drawing.Rectangle allocation, int height, int preferredWidth, string value, int maximumLength, bool centered)
        {
            FittedTemplateText fitted = TemplateGeometryMetrics.FitText(allocation.X, allocation.Y, height, preferredWidth, allocation.Width, value, maximumLength);
            if (fitted.Text.Length == 0) return;
            // Centering example: in a 200-dot allocation, text 120 dots wide starts 40 dots in.
            // Math.Max pins over-wide text to the left edge instead of a negative offset.
            int x = centered ? allocation.X + Math.Max(0, (allocation.Width - fitted.Bounds.Width) / 2) : allocation.X;
            zpl.AppendLine("^FO" + x.ToString() + "," + allocation.Y.ToString() + "^A0N," + height.ToString() + "," + fitted.FontWidth.ToString() + "^FD" + fitted.Text + "^FS");
        }
        /// <summary>
        /// Unlike AppendFitted, this never truncates. If the full value cannot fit, it throws
        /// rather than print a partial human-readable value.
        /// </summary>
        private static void AppendGs1HumanReadable(StringBuilder zpl, System.Drawing.Rectangle allocation, HarmonizedGs1Data gs1)
        {
            FittedTemplateText humanReadable = PlanGs1HumanReadable(allocation, gs1);
            if (humanReadable.Overflow) throw new InvalidOperationException("GS1_HRI_ALLOCATION: The complete one-line GS1 human-readable value cannot fit the barcode envelope without truncation.");
            if (humanReadable.Text.Length == 0) return;
            int usableWidth = Gs1HumanReadableUsableWidth(allocation, gs1);
            // The ^FB field block is the usable width wide, with one line and center
            // justification. The printer therefore centers the text itself from allocation.X, and
            // only the planned Y and font width are used here.
            zpl.AppendLine("^FO" + allocation.X.ToString() + "," + humanReadable.Bounds.Y.ToString() + "^A0N," + PeldelinHarmonizedTypography.Gs1HriHeight.ToString() + "," + humanReadable.FontWidth.ToString() + "^FB" + usableWidth.ToString() + ",1,0,C,0^FD" + humanReadable.Text + "^FS");
        }
        /// <summary>
        /// Starts at the preferred font width and reduces it one dot at a time until the estimated
        /// width fits or the minimum width is reached. Overflow is set when the cleaned text is
        /// longer than 80 characters or still too wide at that minimum.
        /// </summary>
        private static FittedTemplateText PlanGs1HumanReadable(System.Drawing.Rectangle allocation, HarmonizedGs1Data gs1)
        {
            string value = TemplateGeometryMetrics.CleanText(gs1 == null ? string.Empty : gs1.HumanReadableText, int.MaxValue);
            // An empty value produces an empty plan with no overflow, so the caller emits nothing.
            if (value.Length == 0) return new FittedTemplateText { Text = string.Empty, OriginalText = string.Empty, FontWidth = 0, Bounds = System.Drawing.Rectangle.Empty };
            int usableWidth = Gs1HumanReadableUsableWidth(allocation, gs1);
            int fontWidth = PeldelinHarmonizedTypography.Gs1HriWidth;
            int renderedWidth = TemplateGeometryMetrics.EstimateZebraFontZeroWidth(value, fontWidth);
            while (fontWidth > PeldelinHarmonizedTypography.Gs1HriMinimumWidth && renderedWidth > usableWidth) { fontWidth--; renderedWidth = TemplateGeometryMetrics.EstimateZebraFontZeroWidth(value, fontWidth); }
            bool overflow = value.Length > 80 || renderedWidth > usableWidth;
            int x = allocation.X + Math.Max(0, (usableWidth - renderedWidth) / 2);
            return new FittedTemplateText { Text = value, OriginalText = value, FontWidth = fontWidth, Overflow = overflow, Bounds = new System.Drawing.Rectangle(x, allocation.Y, renderedWidth, PeldelinHarmonizedTypography.Gs1HriHeight) };
        }
        /// <summary>
        /// Symbol width in dots is (modules + 20 quiet-zone modules) × 2 dots per module. For 150
        /// modules that gives 340 dots, capped at the allocation width, so the text centers under
        /// the symbol rather than the whole allocation.
        /// </summary>
        private static int Gs1HumanReadableUsableWidth(System.Drawing.Rectangle allocation, HarmonizedGs1Data gs1)
        {
            int encodedWidth = (gs1.EncodedModuleCount + 20) * 2;
            return Math.Min(allocation.Width, encodedWidth);
        }
        private static void AppendResponsibleParty(StringBuilder zpl, System.Drawing.Rectangle allocation, string value, string facilityLocation)
        {
            ResponsiblePartyTextPlan plan = PlanResponsibleParty(allocation, value, facilityLocation);
            if (plan.Overflow) throw new InvalidOperationException("RESPONSIBLE_PARTY_ALLOCATION: Responsible party and Facility / Location cannot fit the measured readable text allocation without truncation.");
            for (int lineIndex = 0; lineIndex < plan.Lines.Count; lineIndex++)
            {
                int y = allocation.Y + lineIndex * (plan.LineHeight + plan.LineGap);
                zpl.AppendLine("^FO" + allocation.X.ToString() + "," + y.ToString() + "^A0N," + plan.LineHeight.ToString() + "," + plan.FontWidth.ToString() + "^FD" + plan.Lines[lineIndex] + "^FS");
            }
        }
        /// <summary>
        /// With no facility text, only the responsible party is wrapped. Otherwise three
        /// progressively smaller tiers are tried, each putting both texts in one block: 28/15 dots
        /// with 3 lines, 21/12 with 3 lines, then 16/11 with 4 lines and a 1-dot gap.
        /// </summary>
        private static ResponsiblePartyTextPlan PlanResponsibleParty(System.Drawing.Rectangle allocation, string value, string facilityLocation)
        {
            string responsibleParty = TemplateGeometryMetrics.CleanText(value, int.MaxValue);
            string facility = TemplateGeometryMetrics.CleanText(facilityLocation, int.MaxValue);
            if (facility.Length == 0) return PlanResponsiblePartyOnly(allocation, responsibleParty);
            ResponsiblePartyTextPlan plan;
            // Tier check example: a 300-dot width at 15-dot font width allows 20 characters per
            // line, and three 28-dot lines with 2-dot gaps need 88 dots of height.
            if (TryPlanResponsiblePartyBlock(allocation, responsibleParty, facility, 28, 15, 2, 3, out plan)) return plan;
            if (TryPlanResponsiblePartyBlock(allocation, responsibleParty, facility, 21, 12, 2, 3, out plan)) return plan;
            if (TryPlanResponsiblePartyBlock(allocation, responsibleParty, facility, 16, 11, 1, 4, out plan)) return plan;
            return new ResponsiblePartyTextPlan { Overflow = true };
        }
        /// <summary>
        /// Tries up to four sizes of increasing line count and shrinking type. The last two share
        /// the same width and line limit and differ only in line height. Empty input returns an
        /// empty plan, not an overflow.
        /// </summary>
        private static ResponsiblePartyTextPlan PlanResponsiblePartyOnly(System.Drawing.Rectangle allocation, string clean)
        {
            if (clean.Length == 0) return new ResponsiblePartyTextPlan();
            IList<string> lines;
            if (TryWrapWords(clean, allocation.Width / PeldelinHarmonizedTypography.ResponsiblePartyWidth, 1, out lines) && FitsHeight(lines.Count, PeldelinHarmonizedTypography.ResponsiblePartyHeight, 0, allocation.Height)) return ResponsiblePartyTextPlan.Create(lines, PeldelinHarmonizedTypography.ResponsiblePartyHeight, PeldelinHarmonizedTypography.ResponsiblePartyWidth, 0);
            if (TryWrapWords(clean, allocation.Width / PeldelinHarmonizedTypography.ResponsiblePartyMediumWidth, 2, out lines) && FitsHeight(lines.Count, PeldelinHarmonizedTypography.ResponsiblePartyMediumHeight, 2, allocation.Height)) return ResponsiblePartyTextPlan.Create(lines, PeldelinHarmonizedTypography.ResponsiblePartyMediumHeight, PeldelinHarmonizedTypography.ResponsiblePartyMediumWidth, 2);
            if (TryWrapWords(clean, allocation.Width / PeldelinHarmonizedTypography.ResponsiblePartyMinimumWidth, 3, out lines) && FitsHeight(lines.Count, PeldelinHarmonizedTypography.ResponsiblePartyLongHeight, 2, allocation.Height)) return ResponsiblePartyTextPlan.Create(lines, PeldelinHarmonizedTypography.ResponsiblePartyLongHeight, PeldelinHarmonizedTypography.ResponsiblePartyMinimumWidth, 2);
            if (TryWrapWords(clean, allocation.Width / PeldelinHarmonizedTypography.ResponsiblePartyMinimumWidth, 3, out lines) && FitsHeight(lines.Count, PeldelinHarmonizedTypography.ResponsiblePartyCompactHeight, 2, allocation.Height)) return ResponsiblePartyTextPlan.Create(lines, PeldelinHarmonizedTypography.ResponsiblePartyCompactHeight, PeldelinHarmonizedTypography.ResponsiblePartyMinimumWidth, 2);
            return new ResponsiblePartyTextPlan { Overflow = true };
        }
        /// <summary>
        /// Characters per line is the allocation width divided by the font width, rounded down. The
        /// responsible party may use lines only while at least one line remains for the facility
        /// text, which always starts on a new line.
        /// </summary>
        private static bool TryPlanResponsiblePartyBlock(System.Drawing.Rectangle allocation, string responsibleParty, string facilityLocation, int lineHeight, int fontWidth, int lineGap, int maximumLines, out ResponsiblePartyTextPlan plan)
        {
            plan = null;
            int charactersPerLine = allocation.Width / fontWidth;
            IList<string> responsibleLines;
            if (!TryWrapWords(responsibleParty, charactersPerLine, maximumLines, out responsibleLines)) return false;
            int remainingLines = maximumLines - responsibleLines.Count;
            if (remainingLines <= 0) return false;
            IList<string> facilityLines;
            if (!TryWrapWords(facilityLocation, charactersPerLine, remainingLines, out facilityLines)) return false;
            List<string> allLines = new List<string>(responsibleLines);
            allLines.AddRange(facilityLines);
            if (!FitsHeight(allLines.Count, lineHeight, lineGap, allocation.Height)) return false;
            plan = ResponsiblePartyTextPlan.Create(allLines, lineHeight, fontWidth, lineGap);
            return true;
        }
        /// <summary>
        /// Height is lines × line height plus a gap between each pair of lines; for example, 2 × 21
        /// + 1 × 2 = 44. Zero lines always fit.
        /// </summary>
        private static bool FitsHeight(int lineCount, int lineHeight, int lineGap, int allocationHeight)
        {
            return lineCount == 0 || lineCount * lineHeight + (lineCount - 1) * lineGap <= allocationHeight;
        }
        /// <summary>
        /// Greedy word wrap on spaces, where runs of spaces count as one. Example with a limit of
        /// 7: "ABC DEF GHIJ" becomes "ABC DEF" and "GHIJ". It fails when a single word exceeds the
        /// limit or more lines than allowed are needed. An empty value succeeds with zero lines.
        /// </summary>
        private static bool TryWrapWords(string value, int maximumCharacters, int maximumLines, out IList<string> lines)
        {
            List<string> wrapped = new List<string>();
            foreach (string word in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.Length > maximumCharacters) { lines = wrapped; return false; }
                if (wrapped.Count == 0) wrapped.Add(word);
                else if (wrapped[wrapped.Count - 1].Length + 1 + word.Length <= maximumCharacters) wrapped[wrapped.Count - 1] = wrapped[wrapped.Count - 1] + " " + word;
                else if (wrapped.Count < maximumLines) wrapped.Add(word);
                else { lines = wrapped; return false; }
            }
            lines = wrapped;
            return true;
        }
        /// <summary>
        /// Result of responsible-party planning: the lines to draw, their font metrics, and whether
        /// nothing could fit.
        /// </summary>
        private sealed class ResponsiblePartyTextPlan
        {
            /// <summary>
            /// Lines is never null, so an empty plan simply draws nothing.
            /// </summary>
            public ResponsiblePartyTextPlan() { Lines = new List<string>(); }
            public IList<string> Lines { get; private set; }
            public int LineHeight { get; private set; }
            public int FontWidth { get; private set; }
            public int LineGap { get; private set; }
            /// <summary>
            /// Settable so that planners can return an overflow-only plan with no lines or metrics.
            /// </summary>
            public bool Overflow { get; set; }
            public static ResponsiblePartyTextPlan Create(IList<string> lines, int lineHeight, int fontWidth, int lineGap)
            {
                ResponsiblePartyTextPlan result = new ResponsiblePartyTextPlan { LineHeight = lineHeight, FontWidth = fontWidth, LineGap = lineGap };
                foreach (string line in lines) result.Lines.Add(line);
                return result;
            }
        }
        /// <summary>
        /// Records this layout's physical limits as preflight errors instead of throwing. This lets
        /// the caller report every problem at once. The GS1 width is estimated from the lot against
        /// the default layout's allocation, using the same dot formula as the human-readable
        /// sizing.
        /// </summary>
        private static void ValidateImplementationCapacity(HarmonizedLabelModel model, PreflightResult result)
        {
            int gs1Width = (HarmonizedGs1WidthEstimator.EstimateEncodedModuleCount(model.Lot) + 20) * 2;
            if (gs1Width > PeldelinHarmonized2024UsLayout.Create().Gs1Allocation.Width) result.Add(PreflightSeverity.Error, "GS1_4X2_WIDTH", "Lot", "The selected GS1 data requires " + gs1Width.ToString() + " dots including 10X quiet zones and cannot fit the 812-dot implementation at a 2-dot module.", ValidationSourceCategory.InternalCompatibility);
            if (TemplateGeometryMetrics.CleanText(Join(model.Commodity, model.Variety, " - "), 200).Length > 75) result.Add(PreflightSeverity.Error, "COMMODITY_ALLOCATION", "Commodity", "Commodity and variety exceed the measured one-line implementation allocation.", ValidationSourceCategory.InternalCompatibility);
            if (TemplateGeometryMetrics.CleanText(model.PackDescription, 200).Length > 90) result.Add(PreflightSeverity.Error, "PACK_ALLOCATION", "PackDescription", "Pack description exceeds the measured one-line implementation allocation.", ValidationSourceCategory.InternalCompatibility);
            // Runs the same planner as rendering, on the same per-model layout. A model that
            // passes here should not reach the render-time responsible-party exception.
            if (PlanResponsibleParty(PeldelinHarmonized2024UsLayout.Create(model.IdentifierDisplayMode, !string.IsNullOrWhiteSpace(model.Grade)).ResponsibleParty, model.ResponsibleParty, model.FacilityLocation).Overflow) result.Add(PreflightSeverity.Error, "RESPONSIBLE_PARTY_ALLOCATION", "ResponsibleParty", "Responsible party and Facility / Location cannot fit the measured readable implementation allocation without truncation.", ValidationSourceCategory.InternalCompatibility);
        }
        /// <summary>
        /// Lists only Error-severity issues, one per line as "CODE: message".
        /// </summary>
        private static string DescribeErrors(PreflightResult result) { return string.Join(Environment.NewLine, result.Issues.Where(x => x.Severity == PreflightSeverity.Error).Select(x => x.Code + ": " + x.Message).ToArray()); }
        /// <summary>
        /// Requires exactly six digits in yyMMdd form and throws FormatException otherwise.
        /// </summary>
        private static DateTime ParseDate(string value) { return DateTime.ParseExact(value, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None); }
        /// <summary>
        /// If either part is blank, the other is returned unchanged, for example ("APPLES", "")
        /// returns "APPLES". A blank first part with a null second returns an empty string.
        /// </summary>
        private static string Join(string first, string second, string separator) { if (string.IsNullOrWhiteSpace(first)) return second ?? string.Empty; if (string.IsNullOrWhiteSpace(second)) return first; return first + separator + second; }
    }
}
