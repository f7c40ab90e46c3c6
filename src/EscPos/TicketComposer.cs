/*
 * Turns a print request into ESC/POS bytes plus a plain-text preview, and supplies the sample
 * request used by /test. BuildPreviewLines lays out either the legacy lines, wrapped, or a
 * structured ticket. The ticket becomes sections separated by rule lines, using TextLayout for
 * wrapping, centring and two-column rows. Compose resolves width, code page, cut, drawer and feed
 * from the request and configured defaults. It then writes an optional centred raster logo, every
 * preview line, the drawer pulse, and the feed and cut through EscPosEncoder, so preview and
 * printed text come from the same list.
 */
namespace NorlaZa.PrintService.EscPos;

/// <summary>
/// Arma el ticket de forma centralizada: a partir de un ticket estructurado (o de líneas
/// crudas heredadas) construye los bytes ESC/POS y la vista previa de texto.
/// </summary>
public static class TicketComposer
{
    /// <summary>Compone ticket + bytes. <paramref name="feedLinesBeforeCut"/> y los valores por defecto
    /// vienen de la configuración del servicio; corte y gaveta pueden sobreescribirse por solicitud.</summary>
    public static TicketComposition Compose(
        PrintTicketRequest request,
        string fallbackCodePage,
        int feedLinesBeforeCut,
        bool cutDefault,
        bool openDrawerDefault)
    {
        // Any width other than 80, such as 58 or 72, is laid out as 58 mm.
        var widthMm = request.PaperWidthMm == 80 ? 80 : 58;
        var columns = TextLayout.ColumnsForWidth(widthMm);
        // The request's code page wins; the configured one applies only when it is null, and both
        // pass through CodePages.Resolve.
        var codePage = CodePages.Resolve(request.CodePage ?? fallbackCodePage);
        var cut = request.Cut ?? cutDefault;
        var openDrawer = request.OpenDrawer ?? openDrawerDefault;
        // Feed counts are bounded to 0–15, so a configured 40 feeds 15 lines.
        var feed = Math.Clamp(feedLinesBeforeCut, 0, 15);

        // Preview and printed text share this list, so the returned preview matches the paper
        // apart from the logo.
        var lines = BuildPreviewLines(request, columns);
        var preview = TextLayout.JoinLines(lines);

        var encoder = new EscPosEncoder(codePage).Init();

        // Logo (raster) al inicio, centrado.
        var logo = RasterLogo.FromBase64(request.LogoBase64, widthMm);
        if (logo is not null)
        {
            var (raw, widthBytes, heightPx) = logo.Value;
            // Centring applies only to the raster; alignment goes back to left because text lines
            // arrive already padded by TextLayout.Center.
            encoder.Align(1);
            encoder.Raster(raw, widthBytes, heightPx);
            encoder.Align(0);
        }

        foreach (var line in lines)
        {
            encoder.Line(line);
        }

        // The drawer pulse goes out after the text and before any feed or cut.
        if (openDrawer)
        {
            encoder.OpenDrawer(0, 25, 120);
        }

        if (cut)
        {
            // With cutting on, at least one line is fed even when the feed is 0; without a cut the
            // feed is sent only if positive.
            encoder.FeedLines(Math.Max(feed, 1));
            encoder.PartialCut();
        }
        else if (feed > 0)
        {
            encoder.FeedLines(feed);
        }

        return new TicketComposition
        {
            Bytes = encoder.ToArray(),
            Preview = preview,
            Columns = columns,
            WidthMm = widthMm
        };
    }

    /// <summary>
    /// Ticket de muestra completo (cabecera, venta, artículos, totales, pagos, pie) que el botón
    /// “Probar impresora” del panel usa para validar formato y ancho antes de imprimir reales.
    /// </summary>
    public static PrintTicketRequest SampleRequest(int paperWidthMm = 58, bool cut = true, bool openDrawer = false)
    {
        // Sample amounts are consistent: a 3040 total paid with 3100 in cash leaves 60 change.
        const decimal unitMasaje = 1200m;
        const decimal unitFacial = 1000m;
        const decimal unitExtras = 420m;
        const decimal extrasQty = 2m;
        const decimal subtotal = 3040m; // 1200 + 1000 + 420*2
        const decimal received = 3100m;
        const decimal change = 60m;

        // Only Total is set, not Subtotal, so the sample's summary prints a single TOTAL row and
        // no discount or tax rows.
        return new PrintTicketRequest
        {
            PaperWidthMm = paperWidthMm,
            Copies = 1,
            Cut = cut,
            OpenDrawer = openDrawer,
            Ticket = new TicketDocument
            {
                BusinessName = "Spa Ejemplo",
                Address = "Calle Ejemplo 123",
                Phone = "555 010 0000",
                SaleNumber = "000123",
                DateTime = "30/11/2026 13:24",
                Attendant = "Ana Pérez",
                Customer = "Sofía Ruiz",
                Items =
                [
                    new TicketItem { Name = "Masaje Relajante", Quantity = 1, UnitPrice = unitMasaje, LineTotal = unitMasaje },
                    new TicketItem { Name = "Facial Hidratante", Quantity = 1, UnitPrice = unitFacial, LineTotal = unitFacial },
                    new TicketItem { Name = "Aromaterapia", Quantity = extrasQty, UnitPrice = unitExtras, LineTotal = unitExtras * extrasQty }
                ],
                Total = subtotal,
                Payments = [new TicketPayment { Method = "Efectivo", Amount = received }],
                Received = received,
                Change = change,
                Footer = "¡Gracias por su preferencia!",
                ShowFooterLine = true,
                ShowUnitPrice = true
            }
        };
    }

    /// <summary>
    /// Líneas de la vista previa: con ticket estructurado, recibo completo con separadores,
    /// columnas “producto xCant + subtotal”, el precio unitario de referencia y totales.
    /// Sin ticket estructurado replica el comportamiento anterior (líneas tal cual, con word-wrap).
    /// </summary>
    public static IReadOnlyList<string> BuildPreviewLines(PrintTicketRequest request, int columns)
    {
        // Legacy lines are used only without a ticket; if both are sent the ticket wins and the
        // lines are ignored.
        if (request.Lines is { Count: > 0 } && request.Ticket is null)
        {
            return request.Lines.SelectMany(line => TextLayout.Wrap(line, columns)).ToList();
        }

        // A missing ticket yields an empty document whose ShowFooterLine default still emits one
        // "=" rule.
        var ticket = request.Ticket ?? new TicketDocument();
        var lines = new List<string>();

        // Both helpers skip blank values, so absent fields add no empty lines, and wrap long text
        // to the column width first.
        void AddCentered(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            foreach (var part in TextLayout.Wrap(value, columns))
            {
                lines.Add(TextLayout.Center(part, columns));
            }
        }

        void AddLeft(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            lines.AddRange(TextLayout.Wrap(value, columns));
        }

        AddCentered(ticket.BusinessName);
        AddCentered(ticket.Address);
        if (!string.IsNullOrWhiteSpace(ticket.Phone))
        {
            AddCentered("Tel: " + ticket.Phone);
        }

        AddCentered(ticket.Email);
        AddCentered(ticket.HeaderText);

        // At this point the list holds only header lines, so this tells whether a header was
        // printed.
        var hasEncabezado = lines.Count > 0;
        if (hasEncabezado || !string.IsNullOrWhiteSpace(ticket.SaleNumber) || ticket.Items.Count > 0)
        {
            lines.Add(TextLayout.Separator(columns));
        }

        if (!string.IsNullOrWhiteSpace(ticket.SaleNumber))
        {
            // Si el número ya trae "#" o "Venta" se imprime tal cual; si no, se antepone "Venta #".
            AddLeft(ticket.SaleNumber.StartsWith('#') || ticket.SaleNumber.StartsWith("Venta", StringComparison.OrdinalIgnoreCase)
                ? ticket.SaleNumber
                : "Venta #" + ticket.SaleNumber);
        }

        AddLeft(ticket.DateTime);
        if (!string.IsNullOrWhiteSpace(ticket.Attendant))
        {
            AddLeft("Atendió: " + ticket.Attendant);
        }

        if (!string.IsNullOrWhiteSpace(ticket.Customer))
        {
            AddLeft("Cliente: " + ticket.Customer);
        }

        if (ticket.Items.Count > 0)
        {
            lines.Add(TextLayout.Separator(columns));

            foreach (var item in ticket.Items)
            {
                var qty = TextLayout.Quantity(item.Quantity);
                AddLeft(item.Name + " x" + qty);

                // Without an explicit line total it is computed, e.g. 2 × 420 gives 840; a missing
                // unit price counts as 0.
                var lineTotal = item.LineTotal ?? ((item.UnitPrice ?? 0m) * item.Quantity);
                // With the unit price shown the row reads "c/u" price on the left and line total
                // on the right; otherwise only the total, right-aligned.
                if (ticket.ShowUnitPrice && item.UnitPrice is { } unit)
                {
                    lines.Add(TextLayout.TwoColumns("c/u " + TextLayout.Money(unit), TextLayout.Money(lineTotal), columns));
                }
                else
                {
                    lines.Add(TextLayout.TwoColumns(string.Empty, TextLayout.Money(lineTotal), columns));
                }
            }
        }

        // The summary separator appears when any of the four totals is set, even if that total is
        // zero and its row is skipped below.
        var hasResumen = ticket.Subtotal is not null || ticket.Discount is not null || ticket.Tax is not null || ticket.Total is not null;
        if (hasResumen)
        {
            lines.Add(TextLayout.Separator(columns));
        }

        // Discount and tax rows need a positive amount, while Subtotal and TOTAL print whenever
        // set, including 0.
        if (ticket.Discount is { } discount && discount > 0)
        {
            lines.Add(TextLayout.TwoColumns("Descuento", "-" + TextLayout.Money(discount), columns));
        }

        if (ticket.Subtotal is { } subtotal)
        {
            lines.Add(TextLayout.TwoColumns("Subtotal", TextLayout.Money(subtotal), columns));
        }

        if (ticket.Tax is { } tax && tax > 0)
        {
            lines.Add(TextLayout.TwoColumns("IVA incluido", TextLayout.Money(tax), columns));
        }

        if (ticket.Total is { } total)
        {
            lines.Add(TextLayout.TwoColumns("TOTAL", TextLayout.Money(total), columns));
        }

        var hasPagos = ticket.Payments.Count > 0 || ticket.Received is not null || ticket.Change is not null;
        if (hasPagos)
        {
            lines.Add(TextLayout.Separator(columns));
        }

        // A payment with a reference becomes e.g. "Tarjeta Ref: 1234"; its amount prints even when
        // zero.
        foreach (var payment in ticket.Payments)
        {
            var paymentLabel = string.IsNullOrWhiteSpace(payment.Reference)
                ? payment.Method
                : payment.Method + " Ref: " + payment.Reference;
            lines.Add(TextLayout.TwoColumns(paymentLabel, TextLayout.Money(payment.Amount), columns));
        }

        if (ticket.Received is { } received && received > 0)
        {
            lines.Add(TextLayout.TwoColumns("Recibido", TextLayout.Money(received), columns));
        }

        if (ticket.Change is { } change && change > 0)
        {
            lines.Add(TextLayout.TwoColumns("Cambio", TextLayout.Money(change), columns));
        }

        // The '=' rule closes the receipt unless ShowFooterLine is false and there is no footer
        // text.
        if (ticket.ShowFooterLine || !string.IsNullOrWhiteSpace(ticket.Footer))
        {
            lines.Add(TextLayout.Separator(columns, '='));
        }

        AddCentered(ticket.Footer);

        return lines;
    }
}
