/*
 * Defines the JSON shapes that the registry client deserializes with Newtonsoft: one row per
 * search hit, and the details record with its nested owner and address. Properties are matched to
 * JSON names, so an absent field keeps its default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>One row of <c>GET /api/v1/EPDs</c>. Anything richer has to come from the
    /// per-EPD details record.</summary>
    public sealed class EnvirondecSearchRow
    {
        /// <summary>
        /// This number is the key for the details and bundle calls.
        /// </summary>
        public int RegistrationNumber { get; set; }
        public string Title { get; set; }
        public string CompanyName { get; set; }
        public string ProductCategoryName { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value deserializes as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
        public string Status { get; set; }
    }

    /// <summary>The record behind <c>GET /api/v1/EPDs/{registrationNumber}</c>: who owns the EPD,
    /// which PCR it follows, the dates, whether it is a sector EPD.</summary>
    public sealed class EnvirondecEpdDetails
    {
        public int RegistrationNumber { get; set; }
        public DateTime? PublicationDate { get; set; }
        public DateTime? ValidUntil { get; set; }
        public bool IsSectorEPD { get; set; }
        public bool IsEn15804Compliant { get; set; }
        public string Name { get; set; }
        public string Methodology { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Products { get; set; }
        /// <summary>
        /// Null when the response has no owner object, so Address and Country need null checks.
        /// </summary>
        public EnvirondecEpdOwner EpdOwner { get; set; }
        public string LcaFile { get; set; }
        /// <summary>
        /// Null, not empty, when absent.
        /// </summary>
        public List<string> ReportFiles { get; set; }
        public List<string> GeographicalScopes { get; set; }
        public string PcrFullName { get; set; }
        public string CpcrFullName { get; set; }
    }

    public sealed class EnvirondecEpdOwner
    {
        public string CompanyName { get; set; }
        public string Website { get; set; }
        public EnvirondecAddress Address { get; set; }
    }

    public sealed class EnvirondecAddress
    {
        public string Country { get; set; }
    }
}
