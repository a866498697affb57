-- Customers with orders
SELECT c.Id, c.Name, COUNT(o.Id) AS Orders
FROM Customers c
LEFT JOIN Orders o ON o.CustomerId = c.Id
WHERE c.Name LIKE 'A%' AND c.Id > 10
GROUP BY c.Id, c.Name
ORDER BY Orders DESC;
