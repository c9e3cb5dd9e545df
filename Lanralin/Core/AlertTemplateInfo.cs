/*
 * Describes an alert template: caption, alert message, description, change-mode and cluster flags,
 * and a Name set after construction. Equality and hashing cover every property except Name.
 */
using System;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class AlertTemplateInfo
    {
        public AlertTemplateInfo(String caption, bool changeMode, String alertMessage, String description, bool iscluster)
        {
            Caption = caption;
            ChangeMode = changeMode;            
            AlertMessage = alertMessage;
            Description = description;
            IsCluster = iscluster;
        }
        #region Properties
        /// <summary>
        /// Name is not set by the constructor and takes no part in Equals or GetHashCode.
        /// </summary>
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public bool ChangeMode { get; internal set; }
        [DataMember]
        public String Caption { get; private set; }        
        [DataMember] 
        public String AlertMessage { get; private set; }
        [DataMember]
        public String Description { get; private set; }
        [DataMember]
        public bool IsCluster { get; set; }
        #endregion


        #region Overrides Compare Functions
        public override bool Equals(object obj)
        {
            AlertTemplateInfo ati = obj as AlertTemplateInfo;
            if (ati == null) return false;

            // Caption, AlertMessage and Description must be non-null on this instance or this call
            // throws.
            return ChangeMode == ati.ChangeMode
                && Caption.Equals(ati.Caption)
                && IsCluster == ati.IsCluster
                && AlertMessage.Equals(ati.AlertMessage)
                && Description.Equals(ati.Description);
        }

        public override int GetHashCode()
        {
            // XORs the parts compared in Equals and skips null strings, so equal templates hash
            // alike.
            int hash = ChangeMode.GetHashCode();
            if (Caption != null) hash ^= Caption.GetHashCode();
            if (AlertMessage != null) hash ^= AlertMessage.GetHashCode();
            if (Description != null) hash ^= Description.GetHashCode();
            hash ^= IsCluster.GetHashCode();
            return hash;
        }
        #endregion
    }
}
