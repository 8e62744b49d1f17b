/*
 * Holds the machine Owner security anchor's data and an assessment of its state. Both flags of the
 * assessment depend on State alone. Bootstrap is allowed only in BootstrapRequired and printing
 * only in Configured, so every other state blocks both.
 */
using System;
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>
    /// The protected machine Owner security anchor, kept by an <see cref="IOwnerSecurityAnchorStore"/>.
    /// </summary>
    public sealed class OwnerSecurityAnchor
    {
        public int FormatVersion { get; set; }
        public string SecurityAnchorId { get; set; }
        public string EnrollmentState { get; set; }
        public string InstallationId { get; set; }
        public OwnerCredential Credential { get; set; }
        public int Revision { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime EnrolledUtc { get; set; }
        public string RootVerifierVersion { get; set; }
        public string RootVerifierSha256 { get; set; }
    }

    public sealed class OwnerSecurityAssessment
    {
        public OwnerSecurityState State { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Nullable, so an assessment can report a state when no anchor was read.
        /// </summary>
        public OwnerSecurityAnchor? Anchor { get; set; }

        public bool BootstrapAllowed
        {
            get { return State == OwnerSecurityState.BootstrapRequired; }
        }

        public bool PrintingAllowed
        {
            get { return State == OwnerSecurityState.Configured; }
        }
    }
}
