using System.Text.Json.Nodes;

namespace ApiServer;

// BIOS tuning (BiosTuneRuleData, BiosNotice, BiosPhoneLink, BiosPhotoReader) and HW dumps (HwDumpClient).
public sealed partial class ApiServer
{
    private const int MaxDumpImages = 3;
    private const int PhoneRoomSeconds = 2 * 60 * 60;

    private void AddBiosActions()
    {
        OnMember("bios_rules", (_, _) => Ok((JsonObject)State.BiosRules.DeepClone()));

        OnMember("bios_notice_get", (_, me) =>
        {
            string ver = State.BiosNoticeVersion;
            bool acked = ver.Length > 0 && me.AckedBiosNotice == ver;
            return Ok(new JsonObject
            {
                ["show"] = ver.Length > 0 && !acked ? 1 : 0, ["acked"] = acked ? 1 : 0,
                ["unlocked"] = ver.Length == 0 || acked ? 1 : 0, ["ver"] = ver, ["effective"] = State.BiosNoticeEffective,
            });
        });

        OnMember("bios_notice_ack", (r, me) =>
        {
            if (State.BiosNoticeVersion.Length == 0 || r["ver"] != State.BiosNoticeVersion) return Fail("stale");
            me.AckedBiosNotice = r["ver"];
            return Ok();
        });

        OnMember("biostune_log_put", (r, me) =>
        {
            if (State.BiosLogConsentVersion.Length > 0 && r["consent_ver"] != State.BiosLogConsentVersion) return Fail("consent");
            string session = r["session"].ToLowerInvariant();
            if (session.Length == 0 || r["log"].Length == 0) return Fail("bad_request");
            me.BiosLogs[session] = new BiosLog(r["log"], r["status"], r["platform"], Now());
            return Ok();
        });

        OnMember("biostune_log_list", (_, me) => Ok(new JsonObject
        {
            ["sessions"] = new JsonArray(me.BiosLogs.Select(l => (JsonNode)new JsonObject
            {
                ["session"] = l.Key, ["status"] = l.Value.Status, ["platform"] = l.Value.Platform, ["at"] = l.Value.At,
                ["ended"] = l.Value.Status is "done" or "aborted" ? 1 : 0,
            }).ToArray()),
        }));

        OnMember("biostune_log_delete", (r, me) =>
        {
            if (r["all"] == "1") me.BiosLogs.Clear();
            else if (!me.BiosLogs.Remove(r["session"].ToLowerInvariant())) return Fail("not_found");
            return Ok();
        });

        // The phone room of a tuning session (BiosPhoneLink): the PC opens it with a package, keeps it
        // updated and reads back what the phone posted (State.PhoneEvent). The phone page is not served
        // here: the link names it on this machine.
        OnMember("biosphone_open", (r, me) =>
        {
            if (r["session"].Length == 0 || r["pkg"].Length == 0) return Fail("bad_request");
            var room = new PhoneRoom(me.Pid, r["pkg"], Now() + PhoneRoomSeconds);
            State.PhoneRooms[r["session"]] = room;
            return Ok(new JsonObject { ["url"] = "https://" + BaseAddress.Authority + "/phone/" + Uri.EscapeDataString(r["session"]), ["expires"] = room.Expires });
        });
        OnMember("biosphone_update", (r, me) =>
        {
            if (OwnRoom(r, me) is not { IsOpen: true } room) return Fail("not_found");
            room.Package = r["pkg"];
            return Ok();
        });
        OnMember("biosphone_ping", (r, me) => OwnRoom(r, me) is { } room ? Ok(new JsonObject { ["open"] = room.IsOpen ? 1 : 0 }) : Fail("not_found"));
        OnMember("biosphone_pull", (r, me) =>
        {
            if (OwnRoom(r, me) is not { } room) return Fail("not_found");
            int after = int.TryParse(r["after"], out int a) ? a : 0;
            return Ok(new JsonObject
            {
                ["status"] = room.Status, ["posted"] = me.BiosLogs.ContainsKey(r["session"].ToLowerInvariant()),
                ["events"] = new JsonArray(room.Events.Where(e => e.Id > after).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Id, ["kind"] = e.Kind, ["key"] = e.Key, ["text"] = e.Text,
                }).ToArray()),
            });
        });
        OnMember("biosphone_close", (r, me) =>
        {
            if (OwnRoom(r, me) is not { } room) return Fail("not_found");
            if (room.Status == "open") room.Status = "interrupted";
            return Ok();
        });

        // Reading values off BIOS photos needs a vision model, which the stand-in has not: it says so,
        // with the day's AI messages left (shared with the support chat).
        OnMember("bios_photo_read", (r, _) => r["img"].Length == 0 ? Fail("bad_request")
            : Fail("not_configured", new JsonObject { ["remaining"] = SupportRemaining(r) }));

        OnMember("hwdump_config", (_, _) => Ok(new JsonObject
        {
            ["enabled"] = State.HwDumpEnabled ? 1 : 0, ["wanted"] = State.HwDumpEnabled ? 1 : 0, ["consent_ver"] = State.HwDumpConsentVersion,
        }));

        OnMember("hwdump_put", (r, me) =>
        {
            if (!State.HwDumpEnabled) return Fail("disabled");
            if (r["consent_ver"] != State.HwDumpConsentVersion) return Fail("consent");
            if (r["dump"].Length == 0) return Fail("bad_request");
            var dump = new HwDump { Id = State.NextId(), Pid = me.Pid, Dump = r["dump"], At = Now() };
            State.HwDumps.Add(dump);
            return Ok(new JsonObject { ["id"] = dump.Id });
        });

        OnMember("hwdump_img_put", (r, me) =>
        {
            HwDump? dump = State.HwDumps.FirstOrDefault(d => d.Pid == me.Pid && d.Id.ToString() == r["id"]);
            if (dump == null) return Fail("not_found");
            if (dump.Images.Count >= MaxDumpImages) return Fail("limit");
            dump.Images.Add(r["img"]);
            return Ok();
        });

        OnMember("hwdump_list", (_, me) => Ok(new JsonObject
        {
            ["dumps"] = new JsonArray(State.HwDumps.Where(d => d.Pid == me.Pid)
                .Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["at"] = d.At, ["status"] = "received" }).ToArray()),
        }));

        OnMember("hwdump_delete", (r, me) =>
        {
            int removed = r["all"] == "1"
                ? State.HwDumps.RemoveAll(d => d.Pid == me.Pid)
                : State.HwDumps.RemoveAll(d => d.Pid == me.Pid && d.Id.ToString() == r["id"]);
            return removed > 0 ? Ok() : Fail("not_found");
        });
    }

    private PhoneRoom? OwnRoom(ApiRequest r, Member me) =>
        State.PhoneRooms.TryGetValue(r["session"], out var room) && room.Owner == me.Pid ? room : null;
}
