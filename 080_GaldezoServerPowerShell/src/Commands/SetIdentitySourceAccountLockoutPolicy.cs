using System.Management.Automation;
using Galdezo.API.Server.V3;
using Galdezo.Server.PowerShell.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Rest;
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Set, "GaldezoIdentitySourceAccountLockoutPolicy", SupportsShouldProcess = true), OutputType(new string[] { "IdentitySource" })]
    public class SetIdentitySourceAccountLockoutPolicy : BaseCmdlet
    {
        #region Parameters
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Galdezo.Server.PowerShell.Types.IdentitySource[] IdentitySource { get; set; }

        /// <summary>
        /// Gets or sets whether account lockout policy will be enabled or disabled.
        /// </summary>
        [Parameter()]
        public bool Enabled
        {
            get => this._Enabled;
            set
            {
                this._Enabled = value;
                this._ShouldSet.Add(nameof(this.Enabled));
            }
        }
        /// <summary>
        /// Gets or sets how often the faulty logon count gets reset to 0. 
        /// </summary>
        [Parameter()]
        public int ResetInterval
        {
            get => this._ResetInterval;
            set
            {
                this._ResetInterval = value;
                this._ShouldSet.Add(nameof(this.ResetInterval));
            }
        }
        /// <summary>
        /// Gets or sets the maximum allowed faulty logon attempts.
        /// </summary>
        [Parameter()]
        public int Threshold
        {
            get => this._Threshold;
            set
            {
                this._Threshold = value;
                this._ShouldSet.Add(nameof(this.Threshold));
            }
        }
        /// <summary>
        /// Gets or sets the duration after which the lockout state is reset.
        /// </summary>
        [Parameter()]
        public int Duration
        {
            get => this._Duration;
            set
            {
                this._Duration = value;
                this._ShouldSet.Add(nameof(this.Duration));
            }
        }
        #endregion

        #region Parameter Backing Fields
        private readonly HashSet<String> _PatchSet = new HashSet<string>();
        private readonly HashSet<String> _ShouldSet = new HashSet<string>();


        /// <summary>
        /// Gets or sets whether account lockout policy will be enabled or disabled.
        /// </summary>
        private bool _Enabled = false;

        /// <summary>
        /// Gets or sets how often the faulty logon count gets reset to 0. 
        /// </summary>
        private int _ResetInterval;

        /// <summary>
        /// Gets or sets the maximum allowed faulty logon attempts.
        /// </summary>
        private int _Threshold;

        /// <summary>
        /// Gets or sets the duration after which the lockout state is reset.
        /// </summary>
        private int _Duration;

        #endregion

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var target in this.IdentitySource)
            {
                if (this.ShouldProcess(target.Name))
                {
                    var source = new API.Server.V3.IdentitySource();

                    source.AccountLockoutPolicy = new API.Server.V3.AccountLockoutPolicy();
                    this._PatchSet.Add(nameof(source.AccountLockoutPolicy));

                    if (this._ShouldSet.Contains(nameof(source.AccountLockoutPolicy.Enabled)))
                    {
                        source.AccountLockoutPolicy.Enabled = this._Enabled;
                    }
                    else
                    {
                        source.AccountLockoutPolicy.Enabled = target.AccountLockoutPolicy.Enabled;
                    }

                    if (this._ShouldSet.Contains(nameof(source.AccountLockoutPolicy.ResetInterval)))
                    {
                        source.AccountLockoutPolicy.ResetInterval = this.ResetInterval;
                    }
                    else
                    {
                        source.AccountLockoutPolicy.ResetInterval = target.AccountLockoutPolicy.ResetInterval;
                    }
                    
                    if (this._ShouldSet.Contains(nameof(source.AccountLockoutPolicy.Threshold)))
                    {
                        source.AccountLockoutPolicy.Threshold = this.Threshold;
                    }
                    else
                    {
                        source.AccountLockoutPolicy.Threshold = target.AccountLockoutPolicy.Threshold;
                    }
                    
                    if (this._ShouldSet.Contains(nameof(source.AccountLockoutPolicy.Duration)))
                    {
                        source.AccountLockoutPolicy.Duration = this.Duration;
                    }
                    else
                    {
                        source.AccountLockoutPolicy.Duration = target.AccountLockoutPolicy.Duration;
                    }
                    
                    this.WriteObject(context.Root.IdentitySources.Patch(target.ID, source, this._PatchSet));
                }
            }
        }
    }
}
