/*
 * Carries the outcome of one upload: its id, whether it succeeded, and optionally the id it was
 * committed under.
 */
using System;

namespace FenbeRio
{
    public class UploadedSignal
    {
        public String Id;
        public bool Success;
        public String CommittedId;

        public UploadedSignal(String id, Boolean success, String committedId)
        {
            Id = id;
            Success = success;
            CommittedId = committedId;
        }

        /// <summary>
        /// This overload leaves CommittedId null.
        /// </summary>
        public UploadedSignal(String id, Boolean success)
        {
            Id = id;
            Success = success;
        }
    }
}
