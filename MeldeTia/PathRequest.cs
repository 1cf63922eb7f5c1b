/*
 * Holds one background search's outcome; the worker stores a path or an exception, then sets the
 * flag that callers poll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public class PathRequest
    {
        private volatile bool _done;
        public bool IsDone => _done;
        public List<Vector3> Result { get; private set; }
        public Exception Error { get; private set; }
        public bool HasPath => Result != null && Result.Count > 0;

        /// <summary>
        /// Assigned before the volatile flag, so a reader that sees IsDone also sees Result.
        /// </summary>
        internal void Complete(List<Vector3> result) { Result = result; _done = true; }
        internal void Fail(Exception error) { Error = error; _done = true; }
    }

}
