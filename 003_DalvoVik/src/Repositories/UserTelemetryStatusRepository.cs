/*
 * Keeps per-user telemetry sharing choices, one row per user name matched exactly, with an opt-in
 * flag, an acknowledgement flag and the local time of the last change. The readers report false
 * when no row exists, so an unknown user counts as neither opted in nor acknowledged.
 * ChangeOptInUserSettings writes both flags, creating the row if needed. SetOptInStatusAfterLogin
 * only creates a default row, opted in but not acknowledged, for a user who has none, and leaves
 * existing choices untouched.
 */
using System;
using System.Linq;
using DalvoVik.Database;
using DalvoVik.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class UserTelemetryStatusRepository
    {
        private readonly QIContext _context;


        public UserTelemetryStatusRepository()
        {
            var options = new DbContextOptionsBuilder<QIContext>()
                .UseSqlite(Global.ConnectionString)
                .Options;
            _context = new QIContext(options);
        }

        /// <summary>
        /// False both when the user has no row and when the stored flag is false.
        /// </summary>
        public bool IsTelemetrySharingEnabled(string username)
        {
            var status = _context.UserTelemetryStatuses.FirstOrDefault(x => x.UserName == username);
            return status?.IsOptedIn ?? false;
        }

        public bool IsAcknowledged(string username)
        {
            var status = _context.UserTelemetryStatuses.FirstOrDefault(x => x.UserName == username);
            return status?.IsAcknowledged ?? false;
        }

        /// <summary>
        /// Returns null for a user with no row.
        /// </summary>
        public UserTelemetryStatus Get(string username)
        {
            var status = _context.UserTelemetryStatuses.FirstOrDefault(x => x.UserName == username);
            return status;
        }

        /// <summary>
        /// Upsert: both flags are overwritten together and the change time is set to local
        /// DateTime.Now.
        /// </summary>
        public void ChangeOptInUserSettings(string username, bool isOptedIn, bool isAcknowledged)
        {
            var status = _context.UserTelemetryStatuses.FirstOrDefault(x => x.UserName == username);
            if (status != null)
            {
                status.IsOptedIn = isOptedIn;
                status.IsAcknowledged = isAcknowledged;
                status.OptedStatusUpdateDateTime = DateTime.Now;
                _context.UserTelemetryStatuses.Update(status);
            }
            else
            {
                var newStatus = new UserTelemetryStatus
                {
                    UserName = username,
                    IsOptedIn = isOptedIn,
                    IsAcknowledged = isAcknowledged,
                    OptedStatusUpdateDateTime = DateTime.Now
                };
                _context.UserTelemetryStatuses.Add(newStatus);
            }

            _context.SaveChanges();
        }

        /// <summary>
        /// For a user name with no row, this adds IsOptedIn true and IsAcknowledged false; for a
        /// user who already has a row, nothing changes.
        /// </summary>
        public void SetOptInStatusAfterLogin(string username)
        {
            var status = _context.UserTelemetryStatuses.FirstOrDefault(x => x.UserName == username);
            if (status == null)
            {
                status = new UserTelemetryStatus
                    { UserName = username, IsOptedIn = true, IsAcknowledged = false, OptedStatusUpdateDateTime = DateTime.Now };
                _context.UserTelemetryStatuses.Add(status);
            }

            // When nothing was added this save has nothing pending and writes nothing.
            _context.SaveChanges();
        }
    }
}
