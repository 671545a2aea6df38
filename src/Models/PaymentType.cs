/*
 * Declares two attributes for annotating fields, such as enum members. PaymentSuffixAttribute
 * carries a suffix string, and PublishPlatformTypeAttribute pairs a main platform type with a
 * subtype. AllowMultiple = false limits each field to one of each.
 */
using System;

namespace PrintSetup.Models
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class PaymentSuffixAttribute : Attribute
    {
        public string Value { get; set; }
        
        public PaymentSuffixAttribute(string value)
        {
            Value = value;
        }
        
    }
    /// <summary>
    /// 发行平台
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class PublishPlatformTypeAttribute : Attribute
    {
        /// <summary>
        /// Both values are get-only and set only by the constructor, so they cannot change after
        /// the attribute is created, unlike PaymentSuffixAttribute.Value.
        /// </summary>
        public PublishPlatformTypes MainType { get; }
        public PublishPlatformSubTypes SubType { get; }
        public PublishPlatformTypeAttribute(PublishPlatformTypes mainType, PublishPlatformSubTypes subType)
        {
            MainType = mainType;
            SubType = subType;
        }
        
    }
    

}
