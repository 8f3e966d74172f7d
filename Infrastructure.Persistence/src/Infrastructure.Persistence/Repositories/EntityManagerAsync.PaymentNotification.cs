/*
 * Records incoming payment notifications as collection reports and drives the work that follows
 * from each one. ProcessPaymentNotification either builds a report from a raw request, checking it
 * against the agency, revenue, bank and branch lookup tables, or maps a ready DTO. After a save it
 * writes a normalisation row when a payer UTIN is present, and for the configured PAYE revenue
 * code it also posts the payment to the external normalisation service. Other methods queue
 * webhook outbox rows per active subscription, mark a report as pushed to the platform owner,
 * forward assessment normalisation requests and store restriction-validation logs. Most methods
 * catch exceptions and report them as StatusId -1 built from ex.Output();
 * LogCollectionRestrictionValidationResponse lets them propagate.
 */
using Application;
using Application.Dtos;
using Application.Dtos.Collection;
using Application.Interfaces;
using Application.Interfaces.Webhook;
using Application.Models.Collections;
using AutoMapper;
using Domain.Entities;
using Domain.Entities.Webhook;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Shared.ApiNegotiator;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Infrastructure.Persistence.Repositories
{
	public partial class EntityManagerAsync : IEntityManager
	{
		#region Methods

		/// <summary>
		/// Queues one outbox row per active subscription for the event, saves them in a single
		/// call, then hands the matching collection report to the dispatcher for immediate
		/// delivery; entityIdentifier is matched against CollectionReport.PaymentRefNumber.
		/// </summary>
		async Task<MessageClass> PersistWebhookTransactions(string entityIdentifier, string eventType, CancellationToken cancellationToken = default)
		{
			try
			{
				#region Fetch From Db
				// Subscriptions are read without tracking and ordered by CreatedAt, so outbox rows
				// are added in subscription creation order.
				var webhookSubscriptionParameters = await _context.WebhookSubscriptions.AsNoTracking().Where(o => o.IsActive && o.EventType == eventType).OrderBy(o => o.CreatedAt).ToListAsync(cancellationToken);
				// Having no subscribers is not treated as an error: the caller gets StatusId 1 and
				// nothing is written.
				if (webhookSubscriptionParameters.Count is 0)
				{
					_logger.LogInformation($"No active webhook subscription found for event type {eventType} occurred at {DateTime.UtcNow}");
					return new MessageClass
					{
						StatusId = 1,
						StatusMessage = $"No active webhook subscription found for event type {eventType}."
					};

				}
				#endregion

				#region Persit Request
				foreach (var subscriptionParameters in webhookSubscriptionParameters)
				{
					// The target is the base URL and endpoint joined by one slash, e.g. "base" and
					// "notify" give "base/notify".
					var destinationUrl = subscriptionParameters.DestinationUrl + "/" + subscriptionParameters.EndPointName;
					// Each row starts Pending with a FirstTimePost action, zero retries and no
					// payload or response; a fresh Guid keeps rows for the same entity and event
					// distinct per subscription.
					var transParameter = new WebhookOutbox
					{
						Id = Guid.NewGuid(),
						DestinationUrl = destinationUrl,
						Payload = null,
						RetryCount = 0,
						ResponseStatusCode = null,
						ResponseJson = null,
						Status = OutboxStatus.Pending,
						Action = OutboxAction.FirstTimePost,
						Success = null,
						CreatedAt = DateTime.UtcNow,
						NextAttemptTime = null,
						ErrorMessage = null,
						EventType = eventType,
						WebhookSubscriptionId = subscriptionParameters.Id,
						EntityIdentifier = entityIdentifier
					};
					await _context.WebhookOutboxes.AddAsync(transParameter, cancellationToken).ConfigureAwait(false);
				}

				#endregion


				#region Save Request

				// One save covers every added row, so the count is either zero or the number of
				// subscriptions.
				var response = await _context.SaveChangeAsync(cancellationToken); //save to database  

				// Dispatch happens only after the rows are stored; if nothing was saved the caller
				// gets -1 and no dispatch is attempted.
				if (response > 0)
				{
					#region Dispatch the stored payment of this event
					// The report is read untracked by payment reference and passed as-is to the
					// dispatcher, which receives whatever FirstOrDefaultAsync returned.
					var paymentRequest = await _context.CollectionReports.AsNoTracking().FirstOrDefaultAsync(x => x.PaymentRefNumber == entityIdentifier, cancellationToken);
					await _iWebhookDispatcher.ImmediateDispatchedAsync<CollectionReport>(eventType, paymentRequest, cancellationToken);

					return new MessageClass
					{
						StatusId = 1,
						StatusMessage = $"Record inserted into WebhookOutbox table successfully"
					};
					#endregion
				}
				else
				{
					return new MessageClass
					{
						StatusId = -1,

						StatusMessage = $"Unable to insert record into WebhookOutbox table successfully"
					};
				}
				#endregion
			}
			catch (Exception ex)
			{
				// Any failure in the query, save or dispatch ends here and becomes StatusId -1
				// with the text from ex.Output().
				var message = ex.Output();
				return new MessageClass
				{
					StatusId = -1,
					StatusMessage = message
				};
			}
		}

		/// <summary>
		/// Writes one normalisation row per payment reference; an already stored reference is
		/// answered with success so repeated notifications stay idempotent.
		/// </summary>
		private async Task<MessageClass> ProcessNormalizedPayment(CollectionReportNormalisationDto request, CancellationToken cancellationToken = default)
		{
			try
			{
				#region Normalize Payment

				#region Request Parameters
				// The reference is trimmed before storage, and a missing NormalisedDate becomes
				// the current UTC time; a null PaymentRefNumber throws at Trim and is reported
				// through the catch as -1.
				var transParameter = new CollectionReportNormalisation
				{
					PaymentRefNumber = request.PaymentRefNumber.Trim(),
					PayerName = request.PayerName,
					NormalisedBy = request.NormalisedBy,
					NormalisedDate = request.NormalisedDate ?? DateTime.UtcNow,
					PayerUtin = request.PayerUtin,
					PlatformCode = request.PlatformCode,
					UserId = null,
					FinalUTIN = null
				};
				#endregion

				#region Fetch Validation 
				// The lookup uses the same trimmed reference that will be stored, so " ABC " and
				// "ABC" count as the same record.
				if (await _context.CollectionReportNormalisations.AnyAsync(x => x.PaymentRefNumber.Equals(request.PaymentRefNumber.Trim()), cancellationToken))
				{
					return new MessageClass
					{
						StatusId = 1,  // no need to throw an error if duplicate data is captured i.e the file does agency , revenue make up
						StatusMessage = $"Record inserted into collection report normalisation table successfully"
					};
				}
				#endregion

				#region Save Transactions Code
				// Add is synchronous because only tracking happens here; the insert is sent by the
				// save that follows.
				_context.CollectionReportNormalisations.Add(transParameter);
				var transactionResult = await _context.SaveChangeAsync(cancellationToken); //save to database 
				if (transactionResult > 0)
				{
					return new MessageClass
					{
						StatusId = 1,
						StatusMessage = $"Record inserted into collection report normalisation table successfully"
					};
				}
				else
				{
					return new MessageClass
					{
						StatusId = -1,
						StatusMessage = $"Unable to insert record into collection report normalisation table successfully"
					};
				}
				#endregion

				#endregion


			}
			catch (Exception ex)
			{
				var message = ex.Output();
				return new MessageClass
				{
					StatusId = -1,
					StatusMessage = message
				};
			}
		}

		/// <summary>
		/// Sets IsPushedToPlatformOwner on the report with this payment reference; an unknown
		/// reference returns -1 with the reference in the message.
		/// </summary>
		public async Task<MessageClass> UpdatePushedPaymentAssessmentDetailsToPlatFormOwner(String paymentRefNumber)
		{
			MessageClass response = new MessageClass();
			try
			{
				// The query is tracked (no AsNoTracking) so the flag change below is picked up by
				// the save.
				var collectionDbParam = await _context.CollectionReports.Where(x => x.PaymentRefNumber == paymentRefNumber).FirstOrDefaultAsync().ConfigureAwait(false);
				if (collectionDbParam == null)
				{
					response.StatusId = -1;
					response.StatusMessage = "Payment Reference No. Not Found For :- " + paymentRefNumber;
					return response;
				}

				// Only this flag is changed; every other column of the report stays as stored.
				collectionDbParam.IsPushedToPlatformOwner = true;
				int saveChangesStatus = await _context.SaveChangeAsync();
				// A positive count means the row was written; zero leads to the -1 message below.
				if (saveChangesStatus > 0)
				{
					response.StatusId = 1;
					response.StatusMessage = "Record updated successfully in collection database For :- " + paymentRefNumber;
				}
				else
				{
					response.StatusId = -1;
					response.StatusMessage = "Unable to update record in collections table successfully For :- " + paymentRefNumber;
				}
				return response;
			}
			catch (Exception ex)
			{
				var message = ex.Output();
				response.StatusId = -1;
				response.StatusMessage = message;
				return response;
			}
		}



		/// <summary>
		/// Posts the request to the pay-value service at PayValueServiceBaseUrl plus the assessment
		/// normalisation path and turns the reply into a Response&lt;string&gt; whose flag is true
		/// only when the service reported success.
		/// </summary>
		public async Task<Response<string>> TriggerAssessmentPaymentNormalizationToPlatFormOwner(NormalizedPaymentRequest normalizedPaymentRequest)
		{
			try
			{
				// The URL is a plain concatenation, so the base setting and the constant must
				// agree on the separating slash.
				var result = await _genericHttpClientHandlerService.PostAsync<NormalizedPaymentRequest, Response<string>>(_appSettings.PayValueServiceBaseUrl + AppConstants.ProcessPaymentAssessmentNormalizationMethod, normalizedPaymentRequest);
				if (result == null)
				{
					return new Response<string>("Service returned null response", false);
				}
				// A failed reply passes the service's own message back to the caller unchanged.
				if (!result.Succeeded)
				{
					return new Response<string>(result.Message, false);
				}
				return new Response<string>("Payment normalized with invoice/assessment no successfully", true);
			}
			catch (Exception ex)
			{
				var message = ex.Output();
				return new Response<string>(message, false);
			}
		}


		/// <summary>
		/// Builds a pre-approved normalisation request from a stored collection report and posts it
		/// to the normalisation service; StatusId is 1 only when the service replies with Succeeded
		/// not false.
		/// </summary>
		public async Task<MessageClass> SendPaymentToNormalizationDatabase(Domain.Entities.CollectionReport request, CancellationToken cancellationToken = default)
		{
			try
			{
				// The same fixed name fills RequestedBy, IsApprovedBy and ApprovedBy, and the
				// report's CreatedDate is used as both requested and approved date.
				string username = "Payment Online System Admin";
				// PayerType is fixed at 2, PaymentName repeats the payer name, and each call gets
				// a new TransactionId, so posting the same report twice sends two distinct
				// transactions.
				var transRequest = new PaymentNormalizationRequest
				{
					PayerUtin = request.PayerUtin,
					PayerName = request.PayerName,
					PaymentAmount = request.Amount,
					PaymentName = request.PayerName,
					PaymentDate = request.PaymentDate,
					RevenueName = request.RevenueName,
					RequestedBy = username,
					RequestedDate = request.CreatedDate,
					IsApproved = true,
					IsApprovedBy = username,
					PayerType = 2,
					ApprovedBy = username,
					ApprovedDate = request.CreatedDate,
					TransactionId = Guid.NewGuid(),
					PaymentRefNumber = request.PaymentRefNumber,
				};


				// The target is PaymentNormalizationBaseUrl followed by the post-payment path
				// constant.
				Response<string> response = await _genericHttpClientHandlerService.PostAsync<PaymentNormalizationRequest, Response<string>>(_appSettings.PaymentNormalizationBaseUrl + AppConstants.PostPaymentInPaymentNormalizationMethod, transRequest);

				if (response == null)
				{
					return new MessageClass
					{
						StatusId = -1,
						StatusMessage = $"Service return this error - {response}",
					};
				}
				else
				{
					// Here the reply is known to be non-null, so only an explicit Succeeded of
					// false is a failure.
					if (response != null && response.Succeeded == false)
					{
						return new MessageClass
						{
							StatusId = -1,
							StatusMessage = response.Message,
						};
					}
					else
					{
						return new MessageClass
						{
							StatusId = 1,
							StatusMessage = $"Record inserted into payment normalization request table successfully"
						};
					}
				}


			}
			catch (Exception ex)
			{
				var message = ex.Output();
				return new MessageClass
				{
					StatusId = -1,
					StatusMessage = message
				};
			}
		}

		/// <summary>
		/// Stores a payment notification as a collection report and returns 1 for stored or already
		/// stored, -1 for lookup or save failure and -2 for a duplicate generated or supplied
		/// reference.
		/// </summary>
		public async Task<MessageClass> ProcessPaymentNotification(CollectionReportsRequest collectionDetails, CollectionReportsDto collectionReportsDto = null, CancellationToken cancellationToken = default)
		{
			// Created up front so both branches assign the same variable before it is added and
			// saved.
			var transParameter = new CollectionReport();
			try
			{

				#region GetCollectionAttributes

				var payerId = string.Empty;
				var newReceiptNo = string.Empty;
				var formedPaymentRef = string.Empty;
				// Payment date defaults to local now and its string form to today, and both are
				// replaced when the request carries a PaymentDate.
				DateTime paymentDate = DateTime.Now;
				string paymentDateStr = DateTime.Today.ToString("dd-MM-yyyy");
				string dateTimeStr = DateTime.Now.ToString("ddMMyyyyHHmmss", DateTimeFormatInfo.InvariantInfo);


				// The random digits feed two values: the reference uses only the elements after
				// the first five, while the receipt number uses all of them.
				var randomNumber = GetDigitRandomNumbers();
				var remainingDigits = string.Join(string.Empty, randomNumber.Skip(5));
				// The merchant code is reversed character by character, e.g. "XYZ" becomes "ZYX",
				// to form part of a generated reference.
				var reverseMerchantString = new string(_appSettings.MerchantCode.Reverse().ToArray());
				// A missing or blank platform code falls back to "ICMA", which is also stored on
				// the report.
				var platFormCode = string.IsNullOrWhiteSpace(collectionDetails?.PlatformCode) ? "ICMA" : collectionDetails.PlatformCode;

				#endregion

				#region CollectionDetails mappings

				// The raw-request path runs only when no DTO is given; whenever a DTO is passed it
				// is used instead, even if collectionDetails is also set.
				if (collectionDetails != null && collectionReportsDto == null)
				{
					// Agency, revenue, bank and branch are checked in that order, and the first
					// unknown code ends the call with -1 naming that code.
					var agency = _context.CollectionAgencys.FirstOrDefault(x => x.AgencyCode == collectionDetails.AgencyCode);
					if (agency == null)
					{
						return new MessageClass
						{
							StatusId = -1,
							StatusMessage = "Unknown Agency Code Detected for Agency Code : " + collectionDetails.AgencyCode
						};
					}

					var revenue = _context.CollectionRevenues.FirstOrDefault(x => x.RevenueCode == collectionDetails.RevenueCode);
					if (revenue == null)
					{
						return new MessageClass
						{
							StatusId = -1,
							StatusMessage = "Unknown Revenue Code Detected for Revenue Code : " + collectionDetails.RevenueCode
						};
					}

					var bank = _context.CollectionBanks.FirstOrDefault(x => x.BankCode == collectionDetails.BankCode);
					if (bank == null)
					{
						return new MessageClass
						{
							StatusId = -1,
							StatusMessage = "Unknown Bank Code Detected for Bank Code : " + collectionDetails.BankCode
						};
					}

					var bankBranch = _context.CollectionBankBranchs.FirstOrDefault(x => x.BranchCode == collectionDetails.BranchCode);
					if (bankBranch == null)
					{
						return new MessageClass
						{
							StatusId = -1,
							StatusMessage = "Unknown Branch Code Detected for Branch Code : " + collectionDetails.BranchCode
						};
					}

					if (collectionDetails.PaymentDate != null)
					{
						paymentDate = collectionDetails.PaymentDate.Value;
						paymentDateStr = collectionDetails.PaymentDate.Value.ToString("dd-MM-yyyy");
					}

					// A reference is generated only when none is supplied; a supplied one is used
					// exactly as given.
					if (string.IsNullOrEmpty(collectionDetails.PaymentRefNumber)) 
					{
						// The platform code loses its last two characters, e.g. "ICMA" becomes
						// "IC"; a code of two characters or fewer contributes nothing.
						var trimmedPlatformCode = new string(platFormCode.Reverse().Skip(2).Reverse().ToArray());
						// The generated reference is BankCode|reversed MerchantCode + trimmed
						// platform code|dd-MM-yyyy payment date|random digits|ddMMyyyyHHmmss. For
						// example, bank "058", merchant "XYZ" and platform "ICMA" give
						// "058|ZYXIC|<date>|<digits>|<timestamp>".
						formedPaymentRef = $"{collectionDetails.BankCode}|{reverseMerchantString}{trimmedPlatformCode}|{paymentDateStr}|{remainingDigits}|{dateTimeStr}";
					} 
					else
					{
						formedPaymentRef = collectionDetails.PaymentRefNumber;
					}


					// The exact reference already in CollectionReports is reported as a duplicate
					// with StatusId -2.
					var refNo = _context.CollectionReports.FirstOrDefault(x => x.PaymentRefNumber == formedPaymentRef)?.PaymentRefNumber;
					if (refNo != null)
					{
						return new MessageClass
						{
							StatusId = -2,
							StatusMessage = "Duplicated Payment Ref. No. Detected. : " + refNo
						};
					}

					// An empty UTIN is stored as null, and this value later decides whether
					// normalisation runs.
					payerId = string.IsNullOrEmpty(collectionDetails.PayerUtin) ? null : collectionDetails.PayerUtin;
					// Without a supplied receipt number one is made from ReceiptPrefixValue
					// followed by all the random digits.
					newReceiptNo = string.IsNullOrEmpty(collectionDetails.ReceiptNo)
						? $"{_appSettings.ReceiptPrefixValue}{string.Join(string.Empty, randomNumber)}"
						: collectionDetails.ReceiptNo;
					// Names for revenue, agency, bank and branch come from the lookup rows, not
					// the request; blank optional texts become null, and missing value status,
					// status code and currency default to "CLEARED", "00" and "NGN".
					transParameter = new CollectionReport
					{
						MerchantCode = _appSettings.MerchantCode,
						ColProviderCode = collectionDetails.ProviderCode,
						ChannelCode = collectionDetails.ChannelCode,
						PaymentRefNumber = formedPaymentRef,
						PaymentDate = paymentDate,
						Amount = collectionDetails.AmountPaid ?? 0.0M,
						PayerName = collectionDetails.PayerName,
						PayerID = payerId,
						PayerAddress = collectionDetails.PayerAddress,
						DepositSlipNumber = collectionDetails.DepositSlipNumber,
						TelephoneNumber = collectionDetails.TelephoneNumber,
						PaymentMethodCode = collectionDetails.PaymentMethodCode,
						PaymentValueStatusCode = string.IsNullOrWhiteSpace(collectionDetails.PaymentValueStatusCode) ? "00" : collectionDetails.PaymentValueStatusCode,
						ValueStatus = string.IsNullOrWhiteSpace(collectionDetails.ValueStatus) ? "CLEARED" : collectionDetails.ValueStatus,
						ValueDate = collectionDetails.ValueDate == null ? DateTime.Now : collectionDetails.ValueDate,
						ReceiptNo = newReceiptNo,
						ReceiptDate = collectionDetails.ReceiptDate == null ? DateTime.Now : collectionDetails.ReceiptDate,
						IcmaReceipt = string.IsNullOrWhiteSpace(collectionDetails.IcmaReceipt) ? null : collectionDetails.IcmaReceipt,
						IcmaReceiptDate = string.IsNullOrWhiteSpace(collectionDetails.IcmaReceipt) ? null : DateTime.Now,
						RevenueId = revenue.RevenueId,
						RevenueCode = revenue.RevenueCode,
						RevenueName = revenue.RevenueName,
						AgencyId = agency.AgencyId,
						AgencyCode = agency.AgencyCode,
						AgencyName = agency.AgencyName,
						BankCode = bank.BankCode,
						BankName = bank.BankName,
						BranchId = bankBranch.BranchId,
						BranchCode = bankBranch.BranchCode,
						BranchName = bankBranch.BranchName,
						ChequeNumber = string.IsNullOrWhiteSpace(collectionDetails.ChequeNumber) ? null : collectionDetails.ChequeNumber,
						ChequeBankCode = string.IsNullOrWhiteSpace(collectionDetails.ChequeBankCode) ? null : collectionDetails.ChequeBankCode,
						ChequeBankName = string.IsNullOrWhiteSpace(collectionDetails.ChequeBankName) ? null : collectionDetails.ChequeBankName,
						PostedBy = collectionDetails.PostedBy,
						CreatedDate = DateTime.Now,
						IsReversed = false,
						ReversedDate = null,
						ReversalId = null,
						TransactionReference = string.IsNullOrWhiteSpace(collectionDetails.TransactionReference) ? null : collectionDetails.TransactionReference,
						AssessmentNo = string.IsNullOrWhiteSpace(collectionDetails.AssessmentNo) ? null : collectionDetails.AssessmentNo,
						ControlNumber = string.IsNullOrWhiteSpace(collectionDetails.ControlNumber) ? null : collectionDetails.ControlNumber,
						PaymentPeriod = string.IsNullOrWhiteSpace(collectionDetails.PaymentPeriod) ? null : collectionDetails.PaymentPeriod,
						Exception = null,
						IsModified = false,
						IsUsed = null,
						IsSplitted = null,
						PayerUtin = payerId,
						NormalisedBy = !string.IsNullOrWhiteSpace(collectionDetails.ChannelCode) && !string.IsNullOrWhiteSpace(collectionDetails.ProviderCode) && collectionDetails.ProviderCode.Equals("ICMA") && collectionDetails.ChannelCode.Equals("WEB") ? "ICMAPaymentOnlineService: " + collectionDetails.ProviderCode + " via " + collectionDetails.ChannelCode : null,
						NormalisedDate = !string.IsNullOrWhiteSpace(collectionDetails.ChannelCode) && !string.IsNullOrWhiteSpace(collectionDetails.ProviderCode) && collectionDetails.ProviderCode.Equals("ICMA") && collectionDetails.ChannelCode.Equals("WEB") ? DateTime.UtcNow : null,
						UserId = null,
						PlatformCode = platFormCode,
						Balance = collectionDetails.AmountPaid,
						StateCode = null,
						IsPaymentPeriodSplitted = false,
						IsPushedToPlatformOwner = false,
						FinalUTIN = null,
						CurrencyCode = string.IsNullOrWhiteSpace(collectionDetails.CurrencyCode) ? "NGN" : collectionDetails.CurrencyCode,
						IsDateExtended = false,
						AmountUsed = 0.0M,

					};


					#region Fetch Validation 
					// Unlike the -2 check above, this one compares against the trimmed reference
					// and answers a match with success (status 1), so no error is returned.
					if (await _context.CollectionReports.AnyAsync(x => x.PaymentRefNumber.Equals(formedPaymentRef.Trim()), cancellationToken))
					{
						return new MessageClass
						{
							StatusId = 1,  // no need to throw an error if duplicate data is captured i.e the file does agency , revenue make up
							StatusMessage = $"Record inserted into collections table successfully"
						};
					}
					#endregion

					#region Save Transactions Code
					// The report must be saved before the follow-up steps, which read its final
					// values from transParameter.
					_context.CollectionReports.Add(transParameter);
					var transactionResult = await _context.SaveChangeAsync(cancellationToken); //save to database 
					// When the save writes nothing, control falls out of this branch to the -1
					// return at the end of the method.
					if (transactionResult > 0)
					{

						#region Process Normalized payment
						// Normalisation runs only for payments with a payer UTIN; the results of
						// both follow-up calls are ignored, so the caller still gets 1 if they
						// fail.
						if (!string.IsNullOrWhiteSpace(payerId))
						{

							var collectionReportNormalisationDto = new CollectionReportNormalisationDto()
							{
								PaymentRefNumber = transParameter.PaymentRefNumber,
								PayerName = transParameter.PayerName,
								PayerUtin = transParameter.PayerUtin,
								NormalisedBy = transParameter.NormalisedBy,
								NormalisedDate = transParameter.NormalisedDate,
								PlatformCode = transParameter.PlatformCode
							};
							// The DTO's NormalisedDate is null unless the ICMA/WEB pair matched;
							// the normalisation row then takes the current UTC time.
							await this.ProcessNormalizedPayment(collectionReportNormalisationDto, cancellationToken);

							// process payment request to the bridge service
							if (!string.IsNullOrWhiteSpace(_appSettings.PAYERevenueCode) && transParameter.RevenueCode.Equals(_appSettings.PAYERevenueCode, StringComparison.InvariantCultureIgnoreCase))
							{
								// Only reports whose revenue code matches the configured PAYE
								// code, compared case-insensitively, are sent to the normalisation
								// service.
								await this.SendPaymentToNormalizationDatabase(transParameter, cancellationToken);
							}

						}
						#endregion

						return new MessageClass
						{
							StatusId = 1,
							StatusMessage = $"Record inserted into collections table successfully"
						};
					}
					#endregion
				}
				else
				{
					// The DTO path maps the report directly and skips the lookup checks and both
					// duplicate checks of the other branch.
					transParameter = _mapper.Map<CollectionReport>(collectionReportsDto);
					_context.CollectionReports.Add(transParameter);
					var transactionResult = await _context.SaveChangeAsync(cancellationToken); //save to database 
					if (transactionResult > 0)
					{
						#region Process Normalized payment
						// The UTIN is read from the DTO, not the mapped entity, while the
						// normalisation values below come from the mapped report.
						payerId = string.IsNullOrEmpty(collectionReportsDto.PayerUtin) ? null : collectionReportsDto.PayerUtin;
						if (!string.IsNullOrWhiteSpace(payerId))
						{
							var collectionReportNormalisationDto = new CollectionReportNormalisationDto()
							{
								PaymentRefNumber = transParameter.PaymentRefNumber,
								PayerName = transParameter.PayerName,
								PayerUtin = transParameter.PayerUtin,
								NormalisedBy = transParameter.NormalisedBy,
								NormalisedDate = transParameter.NormalisedDate,
								PlatformCode = transParameter.PlatformCode
							};
							await this.ProcessNormalizedPayment(collectionReportNormalisationDto, cancellationToken);

							// process payment request to the bridge service
							if (!string.IsNullOrWhiteSpace(_appSettings.PAYERevenueCode) && transParameter.RevenueCode.Equals(_appSettings.PAYERevenueCode, StringComparison.InvariantCultureIgnoreCase))
							{
								await this.SendPaymentToNormalizationDatabase(transParameter, cancellationToken);
							}

						}
						#endregion

						return new MessageClass
						{
							StatusId = 1,
							StatusMessage = $"Record inserted into collections table successfully"
						};
					}
				}

				// Reached only when a save in either branch wrote no rows.
				return new MessageClass
				{
					StatusId = -1,
					StatusMessage = $"Unable to insert record into collections table successfully"
				};

				#endregion


			}
			catch (Exception ex)
			{
				// Lookup, save and follow-up errors all end here as StatusId -1 with the text from
				// ex.Output().
				var message = ex.Output();
				return new MessageClass
				{
					StatusId = -1,
					StatusMessage = message
				};
			}
		}


		/// <summary>
		/// Stores a batch of restriction-validation results with one save and returns nothing;
		/// there is no catch, so mapping or save failures reach the caller.
		/// </summary>
		public async Task LogCollectionRestrictionValidationResponse(List<CollectionRestrictionValidationLogDto> request)
		{
			// AutoMapper turns the DTO list into entities one for one, so an empty list adds
			// nothing before the save.
			var transParameter = _mapper.Map<List<CollectionRestrictionValidationLog>>(request);
			await _context.CollectionRestrictionValidationLogs.AddRangeAsync(transParameter);
			await _context.SaveChangeAsync();
		}

		#endregion
	}
}
