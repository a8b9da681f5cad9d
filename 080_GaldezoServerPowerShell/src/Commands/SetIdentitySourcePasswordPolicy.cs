/*
 * Updates the password policy of one or more identity sources. Setters store each value and record
 * the parameter name in _ShouldSet. ProcessRecord builds a fresh policy for every piped source
 * that passes ShouldProcess, taking each field from the parameter when it was supplied and
 * otherwise from the source's current policy. The whole policy is sent through Patch under the
 * single name held in _PatchSet, and the result is written to the pipeline.
 */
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
    [Cmdlet(VerbsCommon.Set, "GaldezoIdentitySourcePasswordPolicy", SupportsShouldProcess = true), OutputType(new string[] { "IdentitySource" })]
    public class SetIdentitySourcePasswordPolicy : BaseCmdlet
    {
        #region Parameters
        // Mandatory and accepted from the pipeline; every element of the array is handled
        // separately in ProcessRecord.
        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNullOrEmpty]
        public Galdezo.Server.PowerShell.Types.IdentitySource[] IdentitySource { get; set; }

        /// <summary>
        /// Gets or sets whether password policy will be enabled or disabled.
        /// </summary>
        [Parameter]
        public bool Enabled
        {
            get => this._Enabled;
            set
            {
                this._Enabled = value;
                // Enabled is a plain bool, so only its name in _ShouldSet separates an explicit
                // $false from an omitted parameter, whose field would also be false.
                this._ShouldSet.Add(nameof(this.Enabled));
            }
        }
        /// <summary>
        /// Gets or sets minimum password length
        /// </summary>
        [Parameter]
        public int MinimalLength
        {
            get => this._MinimalLength;
            set
            {
                this._MinimalLength = value;
                this._ShouldSet.Add(nameof(this.MinimalLength));
            }
        }
        /// <summary>
        /// Gets or sets minimal letters a password should contain.
        /// </summary>
        [Parameter]
        public int MinimalLetters
        {
            get => this._MinimalLetters;
            set
            {
                this._MinimalLetters = value;
                this._ShouldSet.Add(nameof(this.MinimalLetters));
            }
        }
        /// <summary>
        /// Gets or sets minimal numbers a password should contain.
        /// </summary>
        [Parameter]
        public int MinimalNumbers
        {
            get => this._MinimalNumbers;
            set
            {
                this._MinimalNumbers = value;
                this._ShouldSet.Add(nameof(this.MinimalNumbers));
            }
        }
        /// <summary>
        /// Get sor sets minimal special characters a password should contain.
        /// </summary>
        [Parameter]
        public int MinimalSpecialChars
        {
            get => this._MinimalSpecialChars;
            set
            {
                this._MinimalSpecialChars = value;
                this._ShouldSet.Add(nameof(this.MinimalSpecialChars));
            }
        }
        /// <summary>
        /// Gets or sets validation regex for password
        /// </summary>
        [Parameter]
        public string ValidationRegex
        {
            get => this._ValidationRegex;
            set
            {
                this._ValidationRegex = value;
                this._ShouldSet.Add(nameof(this.ValidationRegex));
            }
        }
        #endregion

        #region Parameter Backing Fields
        // _PatchSet names the properties of the outgoing IdentitySource for Patch; ProcessRecord
        // only ever adds "PasswordPolicy", and adding it again for later targets leaves the set
        // unchanged.
        private readonly HashSet<String> _PatchSet = new HashSet<string>();
        // _ShouldSet holds the names of the parameters the caller bound, which are the same for
        // every target.
        private readonly HashSet<String> _ShouldSet = new HashSet<string>();
        /// <summary>
        /// Gets or sets whether password policy will be enabled or disabled.
        /// </summary>
        private bool _Enabled = false;

        private int _MinimalLength;

        /// <summary>
        /// Gets or sets minimal letters a password should contain.
        /// </summary>
        private int _MinimalLetters;

        /// <summary>
        /// Gets or sets minimal numbers a password should contain.
        /// </summary>
        private int _MinimalNumbers;

        /// <summary>
        /// Get sor sets minimal special characters a password should contain.
        /// </summary>
        private int _MinimalSpecialChars;

        private string _ValidationRegex;
        #endregion
        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var target in this.IdentitySource)
            {
                // Under -WhatIf, or when a -Confirm prompt is declined, the source is skipped; the
                // prompt names it by Name.
                if (this.ShouldProcess(target.Name))
                {
                    // Only PasswordPolicy is filled on this otherwise empty object.
                    var source = new API.Server.V3.IdentitySource();

                    source.PasswordPolicy = new API.Server.V3.PasswordPolicy();
                    this._PatchSet.Add(nameof(source.PasswordPolicy));

                    // nameof(source.PasswordPolicy.Enabled) evaluates to "Enabled", the same
                    // string the Enabled setter stored, so each check matches only while parameter
                    // and API property names are identical. Example: -MinimalLength 12 alone puts
                    // "MinimalLength" in _ShouldSet, so the policy gets 12 there and every other
                    // field comes from the target.
                    if (this._ShouldSet.Contains(nameof(source.PasswordPolicy.Enabled)))
                    {
                        source.PasswordPolicy.Enabled = this._Enabled;
                    }
                    else
                    {
                        // Copying the target's current value keeps an omitted setting as it was,
                        // since the whole policy object is sent; this requires the piped source to
                        // carry a PasswordPolicy.
                        source.PasswordPolicy.Enabled = target.PasswordPolicy.Enabled;
                    }

                    if (this._ShouldSet.Contains(nameof(source.PasswordPolicy.MinimalLength)))
                    {
                        source.PasswordPolicy.MinimalLength = this.MinimalLength;
                    }
                    else
                    {
                        source.PasswordPolicy.MinimalLength = target.PasswordPolicy.MinimalLength;
                    }
                    
                    if (this._ShouldSet.Contains(nameof(source.PasswordPolicy.MinimalLetters)))
                    {
                        source.PasswordPolicy.MinimalLetters = this.MinimalLetters;
                    }
                    else
                    {
                        source.PasswordPolicy.MinimalLetters = target.PasswordPolicy.MinimalLetters;
                    }
                    
                    if (this._ShouldSet.Contains(nameof(source.PasswordPolicy.MinimalNumbers)))
                    {
                        source.PasswordPolicy.MinimalNumbers = this.MinimalNumbers;
                    }
                    else
                    {
                        source.PasswordPolicy.MinimalNumbers = target.PasswordPolicy.MinimalNumbers;
                    }
                    
                    if (this._ShouldSet.Contains(nameof(source.PasswordPolicy.MinimalSpecialChars)))
                    {
                        source.PasswordPolicy.MinimalSpecialChars = this.MinimalSpecialChars;
                    }
                    else
                    {
                        source.PasswordPolicy.MinimalSpecialChars = target.PasswordPolicy.MinimalSpecialChars;
                    }
                    // Sends the policy under the name in _PatchSet and writes the returned source
                    // to the pipeline, one per processed target.
                    this.WriteObject(context.Root.IdentitySources.Patch(target.ID, source, this._PatchSet));
                }
            }
        }
    }
}
