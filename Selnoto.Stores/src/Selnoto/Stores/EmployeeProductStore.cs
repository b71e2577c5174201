/*
 * Keeps stock movements in step with an employee product record's issue and return dates. Before
 * each save, a set issue date creates or refreshes an outgoing movement and a set return date an
 * incoming one, while clearing a date deletes the linked movement and empties its link. Movement
 * IDs are written back onto the record before it is stored, so the links persist with it. Deleting
 * the record first deletes whichever linked movements can be loaded.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class EmployeeProductStore : BaseStore<EmployeeProduct>
    {
        /// <summary>
        /// Both the create and update branches rebuild every movement field from the record's
        /// current product, quantity, date and employee, so edits to any of them flow into the
        /// linked movement.
        /// </summary>
        private void CheckIssue(EmployeeProduct entity)
        {
            if (CoreUtils.IsEmpty(entity.Issued))
            {
                // Issue cancelled or yet to be issued - remove stock movement if it exists
                if (entity.IssuedMovement.IsValid())
                {
                    // A bare movement carrying only the linked ID is handed to the sub-store's
                    // delete.
                    var movement = new StockMovement() { ID = entity.IssuedMovement.ID };
                    FindSubStore<StockMovement>().Delete(movement, "Employee/Product Issue Deleted");
                    // Resetting the link to an empty GUID records that no issue movement exists
                    // any more.
                    entity.IssuedMovement.ID = Guid.Empty;
                }
            }
            else
            {
                if (!entity.IssuedMovement.IsValid())
                {
                    // Issue actioned - create new stock movement
                    var movement = new StockMovement();
                    movement.Product.ID = entity.Product.ID;
                    // Dimensions and location come from the product's defaults, not from the
                    // employee product record.
                    movement.Dimensions.CopyFrom(entity.Product.DefaultInstance.Dimensions);
                    movement.Location.ID = entity.Product.DefaultLocation.ID;
                    movement.Date = entity.Issued;
                    movement.Issued = entity.Quantity;
                    movement.Received = 0;
                    movement.Type = StockMovementType.Issue;
                    // Issues reduce stock, so Qty is negative: issuing 3 items with a dimension
                    // value of 2 gives Qty = -(3 * 2) = -6.
                    movement.Qty = -(movement.Issued * movement.Dimensions.Value);
                    movement.Notes = string.Format($"Issued to {entity.Employee.Name}");
                    
                    FindSubStore<StockMovement>().Save(movement, "Employee/Product Issue Created");
                    // The movement's ID after saving is stored on the record so the next save
                    // takes the update branch instead of creating another movement.
                    entity.IssuedMovement.ID = movement.ID;
                }
                else
                {
                    // Update stock movement
                    var movement = Provider.Load<StockMovement>(Filter<StockMovement>.Where(x => x.ID).IsEqualTo(entity.IssuedMovement.ID)).FirstOrDefault();
                    // If the linked movement no longer loads, a new one is built and saved, and
                    // its ID then replaces the stale link.
                    if (movement == null) movement = new StockMovement();
                    movement.Product.ID = entity.Product.ID;
                    movement.Dimensions.CopyFrom(entity.Product.DefaultInstance.Dimensions);
                    movement.Location.ID = entity.Product.DefaultLocation.ID;
                    movement.Date = entity.Issued;
                    movement.Issued = entity.Quantity;
                    movement.Received = 0;
                    movement.Type = StockMovementType.Issue;
                    movement.Qty = -(movement.Issued * movement.Dimensions.Value);
                    movement.Notes = string.Format($"Issued to {entity.Employee.Name}");

                    FindSubStore<StockMovement>().Save(movement, "Employee/Product Issue Updated");
                    entity.IssuedMovement.ID = movement.ID;
                }
            }
        }

        /// <summary>
        /// Mirrors CheckIssue for the Returned date, using the separate ReturnedMovement link so an
        /// issue movement and a return movement can coexist.
        /// </summary>
        private void CheckReturn(EmployeeProduct entity)
        {
            if (CoreUtils.IsEmpty(entity.Returned))
            {
                // Return cancelled or yet to be returned - remove stock movement if it exists
                if (entity.ReturnedMovement.IsValid())
                {
                    var movement = new StockMovement() { ID = entity.ReturnedMovement.ID };
                    FindSubStore<StockMovement>().Delete(movement, "Employee/Product Return Deleted");
                    entity.ReturnedMovement.ID = Guid.Empty;
                }
            }
            else
            {
                if (!entity.ReturnedMovement.IsValid())
                {
                    // Return actioned - create new stock movement
                    var movement = new StockMovement();
                    movement.Product.ID = entity.Product.ID;
                    movement.Dimensions.CopyFrom(entity.Product.DefaultInstance.Dimensions);
                    movement.Location.ID = entity.Product.DefaultLocation.ID;
                    movement.Date = entity.Returned;
                    movement.Issued = 0;
                    movement.Received = entity.Quantity;
                    movement.Type = StockMovementType.StockTakeIn;
                    // Returns are booked as StockTakeIn with a positive quantity: returning 3
                    // items with a dimension value of 2 gives Qty = 3 * 2 = 6.
                    movement.Qty = movement.Received * movement.Dimensions.Value;
                    movement.Notes = string.Format($"Returned by {entity.Employee.Name}");

                    FindSubStore<StockMovement>().Save(movement, "Employee/Product Return Created");
                    entity.ReturnedMovement.ID = movement.ID;
                }
                else
                {
                    // Update stock movement
                    var movement = Provider.Load<StockMovement>(Filter<StockMovement>.Where(x => x.ID).IsEqualTo(entity.ReturnedMovement.ID)).FirstOrDefault();
                    if (movement == null) movement = new StockMovement();
                    movement.Product.ID = entity.Product.ID;
                    movement.Dimensions.CopyFrom(entity.Product.DefaultInstance.Dimensions);
                    movement.Location.ID = entity.Product.DefaultLocation.ID;
                    movement.Date = entity.Returned;
                    movement.Issued = 0;
                    movement.Received = entity.Quantity;
                    movement.Type = StockMovementType.StockTakeIn;
                    movement.Qty = movement.Received * movement.Dimensions.Value;
                    movement.Notes = string.Format($"Returned by {entity.Employee.Name}");

                    FindSubStore<StockMovement>().Save(movement, "Employee/Product Return Updated");
                    entity.ReturnedMovement.ID = movement.ID;
                }
            }
        }

        protected override void BeforeSave(EmployeeProduct entity)
        {
            base.BeforeSave(entity);
            // Issue and return are handled independently, so one record can carry both movements
            // at once.
            CheckIssue(entity);
            CheckReturn(entity);
        }

        protected override void BeforeDelete(EmployeeProduct entity)
        {
            base.BeforeDelete(entity);

            // One query loads either linked movement; either link may be empty, and only movements
            // that load are deleted.
            var movements = Provider.Load<StockMovement>(
                Filter<StockMovement>.Where(x => x.ID).IsEqualTo(entity.IssuedMovement.ID)
                    .Or(x => x.ID).IsEqualTo(entity.ReturnedMovement.ID)
            );
            FindSubStore<StockMovement>().Delete(movements, "Entity/Product Deleted");
        }
    }
}
