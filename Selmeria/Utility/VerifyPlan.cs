/*
 * Bundles an uploaded IFormFile with a password string, nothing more.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Selmeria.Utility
{
    public class VerifyPlan
    {
        public string password { get; set; }
        public IFormFile file { get; set; }
    }
}
