#nullable enable
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZenbeVo.Desktop.Services
{
    /// <summary>
    /// Result of loading EMS + calling processAdjustment.
    /// </summary>
    public sealed class AdjustmentLoadResult
    {
        /// <summary>
        /// Filled by the loader; the list instance itself cannot be replaced.
        /// </summary>
        public List<LineItemModel> Items { get; } = new();
        public string ShopName { get; set; } = string.Empty;
        public string RoId { get; set; } = string.Empty;
        public string EstimateId { get; set; } = string.Empty;
        public string FileId { get; set; } = string.Empty;
        /// <summary>
        /// The loaded estimate file path; empty until set.
        /// </summary>
        public string EmsFullPath { get; set; } = string.Empty;

        /// <summary>
        /// AD2 audit outcome for this loaded estimate.
        /// </summary>
        public ClientAd2AuditDto Ad2Audit { get; set; } = new ClientAd2AuditDto();

        /// <summary>
        /// Error message if the load/process failed (empty on success).
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
