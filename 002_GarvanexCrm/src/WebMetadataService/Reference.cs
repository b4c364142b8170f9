namespace Garvanex.Crm.WebMetadataService {
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    [System.FlagsAttribute()]
    public enum DisplayMasks {
        
        /// <remarks/>
        None = 1,
        
        /// <remarks/>
        PrimaryName = 2,
        
        /// <remarks/>
        ObjectTypeCode = 4,
        
        /// <remarks/>
        ValidForAdvancedFind = 8,
        
        /// <remarks/>
        ValidForForm = 16,
        
        /// <remarks/>
        ValidForGrid = 32,
        
        /// <remarks/>
        RequiredForForm = 64,
        
        /// <remarks/>
        RequiredForGrid = 128,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2009/WebServices")]
    public enum OptionSetType {
        
        /// <remarks/>
        Picklist,
        
        /// <remarks/>
        State,
        
        /// <remarks/>
        Status,
        
        /// <remarks/>
        Boolean,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum ImeMode {
        
        /// <remarks/>
        Auto,
        
        /// <remarks/>
        Inactive,
        
        /// <remarks/>
        Active,
        
        /// <remarks/>
        Disabled,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum AssociatedMenuBehavior {
        
        /// <remarks/>
        UseCollectionName,
        
        /// <remarks/>
        UseLabel,
        
        /// <remarks/>
        DoNotDisplay,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum AssociatedMenuGroup {
        
        /// <remarks/>
        Details,
        
        /// <remarks/>
        Sales,
        
        /// <remarks/>
        Service,
        
        /// <remarks/>
        Marketing,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum CascadeType {
        
        /// <remarks/>
        NoCascade,
        
        /// <remarks/>
        Cascade,
        
        /// <remarks/>
        Active,
        
        /// <remarks/>
        UserOwned,
        
        /// <remarks/>
        RemoveLink,
        
        /// <remarks/>
        Restrict,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum EntityRelationshipType {
        
        /// <remarks/>
        OneToMany,
        
        /// <remarks/>
        ManyToMany,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    [System.FlagsAttribute()]
    public enum SecurityTypes {
        
        /// <remarks/>
        None = 1,
        
        /// <remarks/>
        Append = 2,
        
        /// <remarks/>
        ParentChild = 4,
        
        /// <remarks/>
        Pointer = 8,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum DateTimeFormat {
        
        /// <remarks/>
        DateOnly,
        
        /// <remarks/>
        DateAndTime,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum IntegerFormat {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        Duration,
        
        /// <remarks/>
        TimeZone,
        
        /// <remarks/>
        Language,
        
        /// <remarks/>
        Locale,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum StringFormat {
        
        /// <remarks/>
        Email,
        
        /// <remarks/>
        Text,
        
        /// <remarks/>
        TextArea,
        
        /// <remarks/>
        Url,
        
        /// <remarks/>
        TickerSymbol,
        
        /// <remarks/>
        PhoneticGuide,
        
        /// <remarks/>
        VersionNumber,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum AttributeRequiredLevel {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        SystemRequired,
        
        /// <remarks/>
        Required,
        
        /// <remarks/>
        Recommended,
        
        /// <remarks/>
        ReadOnly,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    [System.FlagsAttribute()]
    public enum OwnershipTypes {
        
        /// <remarks/>
        None = 1,
        
        /// <remarks/>
        UserOwned = 2,
        
        /// <remarks/>
        TeamOwned = 4,
        
        /// <remarks/>
        BusinessOwned = 8,
        
        /// <remarks/>
        OrgOwned = 16,
        
        /// <remarks/>
        BusinessParented = 32,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    [System.FlagsAttribute()]
    public enum MetadataItems {
        
        /// <remarks/>
        EntitiesOnly = 1,
        
        /// <remarks/>
        IncludeAttributes = 2,
        
        /// <remarks/>
        IncludePrivileges = 4,
        
        /// <remarks/>
        IncludeRelationships = 8,
        
        /// <remarks/>
        All = 16,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    [System.FlagsAttribute()]
    public enum EntityItems {
        
        /// <remarks/>
        EntityOnly = 1,
        
        /// <remarks/>
        IncludeAttributes = 2,
        
        /// <remarks/>
        IncludePrivileges = 4,
        
        /// <remarks/>
        IncludeRelationships = 8,
        
        /// <remarks/>
        All = 16,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum PrivilegeType {
        
        /// <remarks/>
        None,
        
        /// <remarks/>
        Create,
        
        /// <remarks/>
        Read,
        
        /// <remarks/>
        Write,
        
        /// <remarks/>
        Delete,
        
        /// <remarks/>
        Assign,
        
        /// <remarks/>
        Share,
        
        /// <remarks/>
        Append,
        
        /// <remarks/>
        AppendTo,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.276")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.microsoft.com/crm/2007/WebServices")]
    public enum AuthenticationType {
        
        /// <remarks/>
        AD,
        
        /// <remarks/>
        Passport,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    public delegate void ExecuteCompletedEventHandler(object sender, ExecuteCompletedEventArgs e);
}
