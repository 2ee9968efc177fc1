/*
 * An async HTML conversion that reports one HtmlToPdfResult state.
 */
using System;

namespace SafetyJSA.Services.HtmlToPdf;

public interface IHtmlToPdfService
{
    Task<HtmlToPdfResult> Convert(HtmlToPdfOptions options);
}
