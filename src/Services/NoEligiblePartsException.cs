/*
 * Exception for the case where server filtering leaves no parts; its constants name a response
 * header and the code value it carries.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

public sealed class NoEligiblePartsException : Exception
{
    internal const string ResponseHeader = "pk-collect-parts-result";
    internal const string ResponseCode = "NO_ELIGIBLE_PARTS";

    public NoEligiblePartsException()
        : base("No eligible parts remain after server filtering.")
    {
    }
}
