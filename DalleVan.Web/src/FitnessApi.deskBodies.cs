/*
 * Declares small immutable positional records nested in the static partial class, each holding one
 * group of input values. Records compare by value, and optional parameters supply defaults when a
 * caller omits them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DalleVan.Core;

namespace DalleVan.Web;

public static partial class FitnessApi
{
    public sealed record EndFreezeBody(string? BackOn);
    public sealed record ReopenBody(string Date);
    /// <summary>
    /// Override is false unless the caller sets it.
    /// </summary>
    public sealed record CheckinBody(long MemberId, bool Override = false);
    public sealed record PinBody(long? Pin);
    public sealed record CheckinRulesBody(long PinStart, int VisitGapMinutes, int InactiveDays,
        bool BlockOnDevice, bool RemoveFingers = false, bool DeviceValidDate = false, bool FingerSync = true);
    public sealed record TrainerBody(long? TrainerId);
    public sealed record IdsBody(List<long> Ids);
    public sealed record TestSmsBody(string Phone, string Text);
    public sealed record MemberSmsBody(long MemberId, string Text);
    public sealed record StatusBody(string Status);
    /// <summary>
    /// Force defaults to false when omitted.
    /// </summary>
    public sealed record BookBody(long MemberId, bool Force = false);
}
