/*
 * Holds whether a push succeeded and its error message.
 */
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;
using System.Net.Http;

namespace ZenbeVo.Desktop.Services;

public sealed record AdjustmentPushResult(bool Success, string ErrorMessage);
