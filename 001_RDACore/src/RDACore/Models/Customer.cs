/*
 * Pairs a customer's id and name with a project's id and name, all as settable strings.
 */
namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    public class Customer
    {
        public string CustomerId { get; set; }

        public string CustomerName { get; set; }

        public string ProjectId { get; set; }

        public string ProjectName { get; set; }
    }
}
