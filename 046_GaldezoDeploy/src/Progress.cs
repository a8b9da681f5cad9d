using Galdezo.Json;

namespace Galdezo.Deploy
{
    using System;

    /// <summary>Implements a simple progress class which counts from 0 to an arbitrary total count.</summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptOut)]
    public class Progress
    {
        /// <summary>Calculate and return percentage (within 0%..100% range) of current progress.</summary>
        public int Percentage
        {
            get
            {
                Progress progress = child;
                while (progress != null)
                {
                    float current = (float) currentCount / (float) totalCount * 100.0f;

                    if (progress != null)
                        current += progress.Percentage * (1.0f / totalCount);

                    return Math.Min((int) Math.Round(current), 100);
                }

                // Calculate floating point percentage
                float percent = (float) currentCount / (float) totalCount * 100.0f;

                // Return integer percentage
                return Math.Min((int) Math.Round(percent), 100);
            }
        }

        /// <summary>Read or set the maximum possible item count.</summary>
        public long Total
        {
            get { return totalCount; }
            set { totalCount = value; }
        }

        /// <summary>Gets the current progress count (0..Total).</summary>
        public long Current
        {
            get { return currentCount; }
        }

        /// <summary>Read or set supplemental name for the tracked object.</summary>
        public string Name { get; set; }

        /// <summary>Read or set a flag which should hide the current progress entry.</summary>
        public bool Hide { get; set; }

        /// <summary>Allows to subscribe to the progress of a given process.</summary>
        /// <param name="total">The total amount of items to be processed.</param>
        /// <param name="parent">The parent progress describing the status of the current operation.</param>
        /// <remarks>Usually parent will be the same as the progress of the invoking context.</remarks>
        public Progress(long total, Progress parent = null)
        {
            if (parent != null)
                parent.Child(this);

            totalCount = total;
            currentCount = 0;
        }

        /// <summary>Gets the title of a given progress object.</summary>
        /// <param name="progress">The progress structure to evaluate.</param>
        /// <returns>For example 'Crawling'...</returns>
        public static string Title(Progress progress)
        {
            if (progress == null)
                return null;

            // Child structure which will be updated
            Progress child = progress;
            while (child != null)
            {
                if (child.child == null || child.child.child == null)
                    break;
                child = child.child;
            }

            // Determine the current action
            return child.Name;
        }

        /// <summary>Gets the action status of a given progress object.</summary>
        /// <param name="progress">The progress structure to evaluate.</param>
        /// <returns>For example 'Crawling path X'...</returns>
        public static string Action(Progress progress)
        {
            if (progress == null)
                return null;

            // Child structure which will be updated
            Progress child = progress;
            while (child != null)
            {
                if (child.child == null)
                    break;
                child = child.child;
            }

            // Determine the current action
            return child.Name;
        }

        /// <summary>Gets the visibility status of the given progress and all of it's sub-items.</summary>
        /// <param name="progress">The progress to evaluate for hidden status.</param>
        /// <returns>true in case the progress is hidden, false otherwise.</returns>
        public static bool Hidden(Progress progress)
        {
            if (progress == null)
                return true;

            // Child structure which will be updated
            Progress child = progress;
            while (child != null)
            {
                if (child.child == null)
                    break;
                if (child.Hide)
                    break;
                child = child.child;
            }

            // Grab hidden status
            return child.Hide;
        }

        /// <summary>Increment current progress.</summary>
        public void Increment()
        {
            if (totalCount <= currentCount)
                return;

            child = null;
            ++currentCount;
        }

        /// <summary>Increase current progress by the specified count.</summary>
        public void Increase(long add)
        {
            child = null;
            currentCount = Math.Min(currentCount + add, totalCount);
        }

        /// <summary>Attaches a sub-structure as a child of the current progress status.</summary>
        /// <param name="progress">The child which should attached to the current progress status.</param>
        public void Child(Progress progress)
        {
            child = progress;
        }

        /// <summary>Marks the current progress as complete.</summary>
        public void Complete()
        {
            child = null;
            currentCount = totalCount;
        }

        /// <summary>Contains an association to the child substructure (if one exists).</summary>
        private Progress child = null;

        /// <summary>Contains the total amount of items to be processed.</summary>
        [JsonProperty(Name = "total", Required = true)]
        private long totalCount;

        /// <summary>Contains the count of already processed items.</summary>
        [JsonProperty(Name = "current", Required = true)]
        private long currentCount;
    }
}
