/*
 * Reads one document into the shared models, and reads its lines too when asked. Each call opens
 * its own context and runs two queries: one on Documents by ID, then one on DocumentLines by
 * DocumentId. AsNoTracking returns detached models, so callers can keep them after the context is
 * disposed.
 */
using Common.Model;
using DbManager.Interfaces;
using System.Data.Entity;

namespace DbManager.Interfaces
{
    /// <summary>
    /// Document operations.
    /// </summary>
    public interface IDbDocuments
    {
        /// <summary>
        /// The document of the ID, with its lines when asked; null when there is none.
        /// </summary>
        DocumentsModel GetDocument(int id, bool withLines);
    }
}

namespace DbManager.DbOperatons
{
    public class DbDocuments : IDbDocuments
    {
        #region [ Methods ]

        public DocumentsModel GetDocument(int id, bool withLines)
        {
            using (var dbContext = new DatabaseEntities(true, 600))
            {
                // The projection leaves Customer null and DocLinesModel as the empty list the
                // model starts with.
                DocumentsModel document = dbContext.Documents
                    .AsNoTracking()
                    .Where(w => w.ID == id)
                    .Select(s => new DocumentsModel { ID = s.ID, DocumentCode = s.DocumentCode, Date = s.Date, Total = s.Total, Info = s.Info, PaymentTypeId = s.PaymentTypeId })
                    .FirstOrDefault();

                // When there is no document, the method returns null; when withLines is false, the
                // document keeps an empty line list.
                if (document != null && withLines)
                {
                    // Lines come back in ascending ID order. Neither the ID nor DocumentRef is
                    // copied, so a Ticket line read here points at no document.
                    document.DocLinesModel = dbContext.DocumentLines
                        .AsNoTracking()
                        .Where(w => w.DocumentId == id)
                        .OrderBy(o => o.ID)
                        .Select(s => new DocumentLinesModel
                        {
                            DocLineType = s.DocLineType,
                            Description = s.Description,
                            ItemCode = s.ItemCode,
                            Quantity = s.Quantity,
                            UM = s.UM,
                            VatValue = s.VatValue,
                            TotalLineVat = s.TotalLineVat,
                            TotalLineNoVat = s.TotalLineNoVat,
                            Info = s.Info
                        })
                        .ToList();
                }
                return document;
            }
        }

        #endregion [ Methods ]
    }
}
